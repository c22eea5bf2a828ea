/*
 * Implements InitPaths by writing both paths into static Helpers.Settings fields, so every later
 * reader of those fields in the process sees them.
 */
namespace garriRix
{
    public class SettingsService : ISettings
    {
        public void InitPaths(string logPath, string userInfoPath)
        {
            Helpers.Settings.logPath = logPath;
            Helpers.Settings.userInfoPath = userInfoPath;
        }
    }
}
