using CyvaBex.Properties;

namespace CyvaBex.InformationProvider;

internal static class UserPartitionInfoProvider
{
    private const string UserPartitionPath = "/opt/user";

    /// <summary>
    /// The folder where the app keeps its configuration: the device's user partition on any Linux or
    /// macOS host, the development setting elsewhere.
    /// </summary>
    public static string GetConfigRootPath()
    {
        if (Helper.IsRunningOnLinux())
        {
            return UserPartitionPath;
        }

        return Settings.Default.ConfigRootPathDevelopment;
    }
}
