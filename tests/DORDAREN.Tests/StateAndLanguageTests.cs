/*
 * Round-trips saved state through the store in a fresh data folder. It then checks that startup
 * separates clashing proxy ports, and switches interface languages to check translations and text
 * direction.
 */
using DORDAREN.Windows.Localization;
using DORDAREN.Windows.Models;
using DORDAREN.Windows.Services;
using DORDAREN.Windows.ViewModels;

namespace DORDAREN.Tests;

public class StateAndLanguageTests
{
    [Fact]
    public async Task StateSurvivesASaveAndALoad()
    {
        var folder = TestSetup.NewDataFolder();
        var store = new AppStateStore();
        // A fresh data folder loads as a state with no profiles.
        Assert.Empty((await store.LoadAsync()).Profiles);

        var state = new PersistedAppState { Profiles = [ConfigurationParser.Parse(TestSetup.VlessLink(443, "Saved"))] };
        state.Settings.ConnectionMode = ConnectionMode.FullDeviceTunnel;
        state.Settings.InterfaceLanguage = "de";
        state.SelectedProfileId = state.Profiles[0].Id;
        await store.SaveAsync(state, default);

        var loaded = await store.LoadAsync();
        // The file lands under DORDAREN inside the redirected data folder.
        Assert.True(File.Exists(Path.Combine(folder, "DORDAREN", "state.json")));
        Assert.Equal(("Saved", state.Profiles[0].Id, state.Profiles[0].Uuid), (loaded.Profiles[0].Name, loaded.SelectedProfileId, loaded.Profiles[0].Uuid));
        Assert.Equal((ConnectionMode.FullDeviceTunnel, "de"), (loaded.Settings.ConnectionMode, loaded.Settings.InterfaceLanguage));

        // A start keeps the three proxy ports apart, even when two of them sit at the top.
        (state.Settings.SystemProxyPort, state.Settings.SocksProxyPort, state.Settings.LanProxyPort) = (65535, 65534, 65534);
        await store.SaveAsync(state, default);
        var viewModel = new MainViewModel();
        // The timeout keeps a hanging initialization from blocking the run.
        await viewModel.InitializeAsync().WaitAsync(TimeSpan.FromSeconds(20));
        // The LAN port clashed with the SOCKS port at 65534 and is expected one lower, at 65533,
        // while the other two ports keep their values.
        Assert.Equal((65535, 65534, 65533), (viewModel.Settings.SystemProxyPort, viewModel.Settings.SocksProxyPort, viewModel.Settings.LanProxyPort));
    }

    [Fact]
    public void LabelsAreTranslatedThroughTheirAliases()
    {
        // The language object is shared, so the finally restores the system choice for later
        // tests.
        var language = InterfaceLanguage.Current;
        try
        {
            language.Select("ru");
            Assert.Equal("Серверы", language.Translate("▤  Servers"));
            // A lowercase alias finds the same entry as a full label.
            Assert.Equal("Удалить сервер", language.Translate("delete server"));
            language.Select("ar");
            Assert.Equal(Avalonia.Media.FlowDirection.RightToLeft, language.Direction);
            language.Select("en");
            Assert.Equal("▤  Servers", language.Translate("▤  Servers"));
        }
        finally { language.Select("system"); }
    }
}
