/*
 * Gives the view models a common base that carries the toolkit's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DORDAREN.Windows.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
