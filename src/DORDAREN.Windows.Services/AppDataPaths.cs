/*
 * Returns the local application-data folder, or, for a process running with a Windows package
 * identity, that package's LocalCache\Local folder under it.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DORDAREN.Windows.Services;

public static class AppDataPaths
{
    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(ref uint length, StringBuilder name);

    public static string LocalRoot
    {
        get
        {
            string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!OperatingSystem.IsWindows())
                return localApplicationData;
            uint length = 0;
            // The first call is a size probe with zero length and no buffer; only
            // ERROR_INSUFFICIENT_BUFFER (122) with a usable length means the process has a package
            // identity.
            if (GetCurrentPackageFamilyName(ref length, null) != 122 || length < 2)
                return localApplicationData;
            var familyName = new StringBuilder((int)length);
            // Length now holds the required size, including the terminator.
            if (GetCurrentPackageFamilyName(ref length, familyName) != 0)
                throw new IOException("Cannot resolve DORDAREN package storage.");
            return Path.Combine(localApplicationData, "Packages", familyName.ToString(), "LocalCache", "Local");
        }
    }
}
