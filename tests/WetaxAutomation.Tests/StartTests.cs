using System.Text;

namespace WetaxAutomation.Tests
{
    /// <summary>
    /// The start: the version check against the stand-in's manifest, then license.dat, then Form1.
    /// No test makes a licence for this PC.
    /// </summary>
    [Collection(nameof(StandIn))]
    public class StartTests : IDisposable
    {
        private static readonly string Cache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version_cache.dat");

        public StartTests()
        {
            File.Delete(Cache);
        }

        public void Dispose()
        {
            File.Copy(Path.Combine(StandIn.Stubs, "wetax_version.json"), StandIn.Manifest, true);
            File.Delete(Cache);
            File.Delete(LicenseManager.LicensePath);
        }

        private static void Serve(string manifest) => File.WriteAllText(StandIn.Manifest, manifest);

        private static string Refusal(string licence)
        {
            File.WriteAllText(LicenseManager.LicensePath, licence);
            return LicenseManager.Check(LicenseManager.LicensePath).Error;
        }

        [Fact]
        public async Task StandInsManifestLetsThisVersionStartAsATrialInTheMainWindow()
        {
            Assert.Equal(new VersionCheckResult(VersionStatus.Ok, null, AppInfo.Version), await VersionChecker.CheckAsync());

            var (customer, trialLimit, error) = LicenseManager.Check(LicenseManager.LicensePath);
            Assert.Equal(("", 5, (string)null), (customer, trialLimit, error));

            using var form = new Form1(customer, trialLimit, new WetaxBot(new AppSettings { SaveBaseFolder = Path.GetTempPath() }),
                                       new LogService(Path.GetTempFileName()));
            Assert.Equal("WetaxAuto v1.0  [체험판 · 최대 5건]", form.Text);
        }

        [Theory]
        [InlineData("{\"authorized\":[\"0.9\"],\"latest\":\"1.2\"}", VersionStatus.Unauthorized)]
        [InlineData("{\"force_update\":true,\"latest\":\"1.2\"}", VersionStatus.ForceUpdate)]
        [InlineData("{\"blacklist\":[\" MAC \"],\"authorized\":[\"0.9\"]}", VersionStatus.Blacklisted)]
        public async Task RefusingManifestEndsTheStartWithItsMessage(string manifest, VersionStatus status)
        {
            Serve(manifest.Replace("MAC", LicenseManager.GetMacAddress().ToLowerInvariant()));

            var result = await VersionChecker.CheckAsync();

            Assert.Equal(status, result.Status);
            Assert.False(string.IsNullOrEmpty(result.Message));
        }

        [Fact]
        public async Task OfflineStartUsesTheLastCheckAndWithoutItEnds()
        {
            Serve("{\"latest\":\"1.0\",\"message\":\"공지\"}");
            await VersionChecker.CheckAsync();
            File.Delete(StandIn.Manifest);   // the stand-in answers 404

            Assert.Equal(new VersionCheckResult(VersionStatus.Ok, "공지", "1.0"), await VersionChecker.CheckAsync());
            File.Delete(Cache);
            Assert.Equal(new VersionCheckResult(VersionStatus.NetworkUnavailable), await VersionChecker.CheckAsync());
        }

        [Fact]
        public async Task OptionsVersionCheckTellsOfANewerVersion()
        {
            Assert.Equal("현재 최신 버전입니다. (v1.0)", await VersionChecker.ManualCheckAsync());
            Serve("{\"latest\":\"1.2\"}");
            Assert.Equal("새 버전 v1.2가 있습니다.\n현재: v1.0", await VersionChecker.ManualCheckAsync());
        }

        [Fact]
        public void AlteredExpiredOrAnotherPcsLicenceIsRefused()
        {
            string otherPc = LicenseManager.GenerateLicense("00:11:22:33:44:55", "홍길동 세무사무소", DateTime.Today.AddYears(1));
            Assert.StartsWith("이 PC에 발급된 라이선스가 아닙니다.", Refusal(otherPc));
            Assert.StartsWith("라이선스가 만료되었습니다.",
                Refusal(LicenseManager.GenerateLicense("00-11-22-33-44-55", "홍길동", DateTime.Today.AddDays(-1))));

            var parts = otherPc.Split('.');
            string renamed = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])).Replace("홍길동", "김철수");
            Assert.StartsWith("라이선스 파일이 손상되었거나 변조되었습니다.",
                Refusal(Convert.ToBase64String(Encoding.UTF8.GetBytes(renamed)) + "." + parts[1]));
            Assert.StartsWith("라이선스 파일이 손상되었거나 변조되었습니다.", Refusal("license"));
        }

        [Fact]
        public void KeygenMakesTheLicenceTextForTheBuyersPc()
        {
            using var keygen = new FormKeygen();
            keygen.Show();
            StandIn.Private<TextBox>(keygen, "txtMac").Text = " 00:11:22:aa:bb:cc ";
            StandIn.Private<TextBox>(keygen, "txtCustomer").Text = "홍길동 세무사무소";
            StandIn.Private<TextBox>(keygen, "txtExpiry").Text = "20991231";
            StandIn.Private<Button>(keygen, "btnGenerate").PerformClick();

            string licence = StandIn.Private<TextBox>(keygen, "txtResult").Text;
            Assert.Equal(LicenseManager.GenerateLicense("00:11:22:AA:BB:CC", "홍길동 세무사무소", new DateTime(2099, 12, 31)), licence);
            Assert.StartsWith("이 PC에 발급된", Refusal(licence));   // intact and current: only the PC differs
        }
    }
}
