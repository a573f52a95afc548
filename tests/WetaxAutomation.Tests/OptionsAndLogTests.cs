using System.Reflection;

namespace WetaxAutomation.Tests
{
    /// <summary>
    /// 옵션 (settings.json beside the exe), 기록보기 (session logs) and the error log with its
    /// rotation, clean-up, delete and 로그 전송 to the Telegram stand-in.
    /// </summary>
    [Collection(nameof(StandIn))]
    public class OptionsAndLogTests : IDisposable
    {
        private static readonly string ExeFolder = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wetax_logs_" + Guid.NewGuid().ToString("N"))).FullName;

        public OptionsAndLogTests()
        {
            File.Delete(Path.Combine(ExeFolder, "settings.json"));
            ErrorLogger.DeleteAllLogs();
        }

        public void Dispose()
        {
            File.Delete(Path.Combine(ExeFolder, "settings.json"));
            ErrorLogger.DeleteAllLogs();
            Directory.Delete(_folder, true);
        }

        private static string[] Sessions(FormLogViewer viewer) =>
            StandIn.Private<ListBox>(viewer, "lstSessions").Items.Cast<string>().ToArray();

        [Fact]
        public void OptionsSaveWhatTheNextStartLoads()
        {
            using var options = new FormOptions(AppSettings.Load());
            options.Show();
            StandIn.Private<TextBox>(options, "txtSaveBaseFolder").Text = "/tmp/세무법인 ";
            StandIn.Private<TextBox>(options, "txtSuffix2").Text = " 납부";
            StandIn.Private<NumericUpDown>(options, "numDelayShort").Value = 3m;
            StandIn.Private<Button>(options, "btnResetDelay").PerformClick();
            StandIn.Private<NumericUpDown>(options, "numDelayPageLoad").Value = 7.5m;
            StandIn.Private<Button>(options, "btnSave").PerformClick();

            Assert.Equal(DialogResult.OK, options.DialogResult);
            var loaded = AppSettings.Load();
            Assert.Equal(Path.Combine("/tmp/세무법인", "Wetax", "홍길동"), loaded.GetCustomerFolder("홍길동"));
            Assert.Equal(("홍길동_신고서", "홍길동납부"), (loaded.GetFileName("신고서", "홍길동"), loaded.GetFileName("납부서", "홍길동")));
            Assert.Equal(new[] { 7500, 3000, 2500, 5000, 500 },
                new[] { loaded.DelayPageLoad, loaded.DelayPopupOpen, loaded.DelayPopupRender, loaded.DelayAfterSave, loaded.DelayShort });
        }

        [Fact]
        public void LogViewerListsEachStartsSessionNewestFirstWithItsLastResult()
        {
            using (var empty = new FormLogViewer(_folder))
                Assert.Equal(new[] { "기록 없음" }, Sessions(empty));

            foreach (bool noButton in new[] { true, false })
            {
                var bot = new WetaxBot(new AppSettings { SaveBaseFolder = _folder });
                var row = bot.Session.StartRow(1, "홍길동");
                using var form = new Form1("", 0, bot);
                var showResult = form.GetType().GetMethod("ShowSessionResult", BindingFlags.NonPublic | BindingFlags.Instance);
                showResult.Invoke(form, null);   // 실패 1건, then this start's last result
                (row.NoButton, row.Ok신고서, row.Ok납부서) = (noButton, !noButton, !noButton);
                showResult.Invoke(form, null);
                Thread.Sleep(1100);
            }

            using var viewer = new FormLogViewer(Application.StartupPath);
            string today = DateTime.Now.ToString("MM-dd");
            Assert.Equal(new[] { today + "  |  완료 1건 / 실패 0건 / 버튼없음 0건 / 전체 1건",
                                 today + "  |  완료 0건 / 실패 0건 / 버튼없음 1건 / 전체 1건" }, Sessions(viewer));
            Assert.EndsWith("[결과] 완료 1건 / 실패 0건 / 버튼없음 0건 / 전체 1건\n", StandIn.Private<RichTextBox>(viewer, "txtContent").Text.Replace("\r", ""));
        }

        [Fact]
        public void ErrorLogKeepsEachRowsErrorAndRotatesAndCleansOldFiles()
        {
            ErrorLogger.Log("ProcessYangsodoTax", ex: new TimeoutException("시간 초과"));
            ErrorLogger.Log("DownloadRowDocuments", 2, 3, "홍길동", new IOException("저장 실패"));

            var lines = ErrorLogger.GetRecentLines();
            Assert.EndsWith("[ProcessYangsodoTax]", lines[0]);
            Assert.Contains("TimeoutException: 시간 초과", lines[1]);
            Assert.Contains(lines, l => l.EndsWith("[DownloadRowDocuments] 페이지 2 행 3 홍길동"));
            Assert.Contains("  IOException: 저장 실패", lines);

            File.AppendAllText(ErrorLogger.GetLogPath(), new string('x', 1024 * 1024));
            ErrorLogger.RotateIfNeeded();
            Assert.False(File.Exists(ErrorLogger.GetLogPath()));
            Assert.Single(Directory.GetFiles(ExeFolder, "*_error_log.txt"));

            string old = Path.Combine(_folder, "20251101_wetax_log.txt"), recent = Path.Combine(_folder, "20261201_wetax_log.txt");
            File.WriteAllText(old, "");
            File.WriteAllText(recent, "");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
            ErrorLogger.CleanOldFiles(_folder, "*_log.txt", 30);
            Assert.Equal(new[] { recent }, Directory.GetFiles(_folder));
        }

        [Fact]
        public void DeleteLogsLeavesTheLogViewerEmpty()
        {
            ErrorLogger.Log("DownloadRowDocuments", 1, 1, "홍길동", new IOException("저장 실패"));
            new LogService(Path.Combine(ExeFolder, "20261201_wetax_log.txt")).Log("[결과] 완료 1건");

            ErrorLogger.DeleteAllLogs();

            Assert.Empty(ErrorLogger.GetRecentLines());
            using var viewer = new FormLogViewer(ExeFolder);
            Assert.Equal(new[] { "기록 없음" }, Sessions(viewer));
        }

        [Fact]
        public async Task SendLogsMasksTheCustomersNamesAndFailsWithARefusedToken()
        {
            Assert.False(await ErrorLogger.SendLogsToTelegramAsync("1.0", new string[0]));   // no error log
            ErrorLogger.Log("DownloadRowDocuments", 1, 1, "홍길동", new IOException("저장 실패"));
            ErrorLogger.Log("DownloadRowDocuments", 1, 2, "김철", new IOException("저장 실패"));

            Assert.True(await ErrorLogger.SendLogsToTelegramAsync("1.0", new[] { "홍길동", "김철" }));
            string received = File.ReadAllText(Directory.GetFiles(StandIn.Inbox).OrderBy(f => f).Last());
            Assert.Contains("행 1 홍*동", received);
            Assert.Contains("행 2 김*", received);
            Assert.DoesNotContain("홍길동", received);
            Assert.DoesNotContain("김철", received);

            Environment.SetEnvironmentVariable("WETAX_TELEGRAM_TOKEN", "not-the-token");
            try { Assert.False(await ErrorLogger.SendLogsToTelegramAsync("1.0", new[] { "홍길동" })); }
            finally { Environment.SetEnvironmentVariable("WETAX_TELEGRAM_TOKEN", StandIn.Token); }
        }

        [Fact]
        public void MainWindowShowsTheErrorLinkWhenItsBotReportsAnError()
        {
            var bot = new WetaxBot(new AppSettings { SaveBaseFolder = _folder });
            using var form = new Form1("홍길동 세무사무소", 0, bot, new LogService(Path.Combine(_folder, "session.txt")));
            form.Show();
            var link = StandIn.Private<LinkLabel>(form, "lnkErrorLog");
            Assert.False(link.Visible);

            bot.Invoke_Error();

            Assert.True(link.Visible);
            Assert.Equal(Form1Design.ErrorRed, link.LinkColor);
        }
    }
}
