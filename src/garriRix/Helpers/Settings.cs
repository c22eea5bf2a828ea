namespace garriRix.Helpers
{
    /// <summary>
    /// The paths that SettingsService.InitPaths sets: the log folder and the user-info file.
    /// </summary>
    static class Settings
    {
        public static string logPath;
        public static string userInfoPath;
    }
}
