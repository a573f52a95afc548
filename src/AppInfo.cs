namespace WetaxAutomation
{
    public static class AppInfo
    {
        // VersionChecker가 확인하는 현재 버전과 같아야 한다
        public const string Version = "1.0";
    }
}
