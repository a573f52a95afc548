namespace WetaxAutomation
{
    internal static class Program
    {
        /// <summary>
        /// 시작 순서: 버전 확인 → license.dat 확인(없으면 체험판) → 메인 창.
        /// </summary>
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();

            var version = Task.Run(VersionChecker.CheckAsync).GetAwaiter().GetResult();
            if (version.Status != VersionStatus.Ok)
            {
                MessageBox.Show(version.Message ?? "버전 정보를 확인할 수 없습니다.\n인터넷 연결을 확인해주세요.",
                    "WetaxAuto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (version.Message != null)
                MessageBox.Show(version.Message, "공지사항", MessageBoxButtons.OK, MessageBoxIcon.Information);

            var (customerName, trialLimit, error) = LicenseManager.Check(LicenseManager.LicensePath);
            if (error != null)
            {
                MessageBox.Show(error, "라이선스", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Application.Run(new Form1(customerName, trialLimit));
        }
    }
}
