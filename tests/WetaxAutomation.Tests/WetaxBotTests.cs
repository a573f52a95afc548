using OpenQA.Selenium;

namespace WetaxAutomation.Tests
{
    /// <summary>
    /// WetaxBot driving Chromium against the stand-in tax site (stubs/filings.csv), logged in and
    /// on the 양도소득분 list page as a user would be before 일괄 다운로드.
    /// </summary>
    [Collection(nameof(StandIn))]
    public class WetaxBotTests : IDisposable
    {
        private readonly string _saveBase = Path.Combine(Path.GetTempPath(), "wetax_save_" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _log = new();
        private readonly WetaxBot _bot;
        private readonly IWebDriver _driver;

        public WetaxBotTests()
        {
            _bot = new WetaxBot(new AppSettings
            {
                SaveBaseFolder = _saveBase, DelayPageLoad = 500, DelayPopupOpen = 3000,
                DelayPopupRender = 300, DelayAfterSave = 1000, DelayShort = 300
            });
            _bot.StartBrowser();
            _driver = StandIn.Private<IWebDriver>(_bot, "_driver");
            _driver.FindElement(By.Id("userId")).SendKeys("tester");
            _driver.FindElement(By.Id("btnLogin")).Click();
            Assert.True(SpinWait.SpinUntil(() => _driver.PageSource.Contains("로그인되었습니다"), 10000));
            _bot.GoToYangsodoPage(_log.Add);
        }

        public void Dispose()
        {
            _bot.Dispose();
            if (Directory.Exists(_saveBase)) Directory.Delete(_saveBase, true);
        }

        private static string PdfText(string text) =>
            BitConverter.ToString(System.Text.Encoding.BigEndianUnicode.GetBytes(text)).Replace("-", "");

        [Fact]
        public void BatchFromTheMainWindowSavesEachFilingsDocumentsOnBothPages()
        {
            string sessionLog = Path.Combine(_saveBase, "20261213_wetax_log.txt");
            using var form = new Form1("", 0, _bot, new LogService(sessionLog));
            form.Show();
            StandIn.Private<RoundedButton>(form, "btnDownloadDocs").PerformClick();
            var until = DateTime.Now.AddMinutes(5);
            while (StandIn.Private<bool>(form, "_isProcessing") && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }

            Assert.Equal("총 12건 중  완료 11건  /  실패 0건  /  버튼없음 1건", StandIn.Private<Label>(form, "lblFailTitle").Text);
            Assert.Equal(new[] { "[버튼없음]  이영희" }, StandIn.Private<ListBox>(form, "lstFailed").Items.Cast<string>());
            Assert.Equal("12 / 12", StandIn.Private<Label>(form, "lblProgress").Text);
            Assert.Contains("[12] 한가인 완료", StandIn.Private<ListBox>(form, "lstStatus").Items.Cast<string>());
            Assert.Contains("[결과] 완료 11건 / 실패 0건 / 버튼없음 1건 / 전체 12건", File.ReadAllText(sessionLog));

            foreach (var line in File.ReadAllLines(Path.Combine(StandIn.Stubs, "filings.csv")).Skip(1))
            {
                var f = line.Split(',');   // id,name,date,tax,print,napbu,direct
                string folder = Path.Combine(_saveBase, "Wetax", f[1]);
                var docs = f[4] != "Y" ? new string[0]
                         : f[5] == "Y" && f[6] != "Y" ? new[] { "신고서", "납부서" } : new[] { "신고서" };
                Assert.Equal(docs.Select(d => $"{f[1]}_{d}.pdf").OrderBy(n => n),
                             Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n) : new string[0]);
                foreach (var d in docs)
                {
                    string pdf = File.ReadAllText(Path.Combine(folder, $"{f[1]}_{d}.pdf"), System.Text.Encoding.GetEncoding("ISO-8859-1"));
                    Assert.StartsWith("%PDF", pdf);
                    Assert.Contains(PdfText(d), pdf);
                    Assert.Contains(PdfText("성명: " + f[1]), pdf);
                    Assert.Contains(PdfText("세액: " + int.Parse(f[3]).ToString("N0") + "원"), pdf);
                }
            }
        }

        [Fact]
        public void APopupSlowerThanItsWaitLeavesTheRowFailed()
        {
            ((IJavaScriptExecutor)_driver).ExecuteScript(
                "var show = showPopup; showPopup = function (a, id, napbu, ev) { ev.stopPropagation();" +
                " setTimeout(function () { show(a, id, napbu, { stopPropagation: function () {} }); }, 600000); };");
            _bot.TrialLimit = 1;

            _bot.ProcessYangsodoTax(_log.Add, null);

            var row = Assert.Single(_bot.Session.Results);
            Assert.Equal("홍길동", row.Name);
            Assert.True(row.IsFailure);
        }

        [Fact]
        public void TrialLimitEndsTheBatchWithItsMessage()
        {
            bool reached = false;
            _bot.TrialLimit = 2;
            _bot.Invoke_TrialLimitReached = () => reached = true;

            _bot.ProcessYangsodoTax(_log.Add, null);

            Assert.True(reached);
            Assert.Equal(new[] { "홍길동", "김철" }, _bot.Session.Results.Select(r => r.Name));
        }

        [Fact]
        public async Task PauseHoldsTheBatchUntilResumeAndStopEndsItAfterTheCurrentRow()
        {
            int done = 0;
            _bot.Invoke_Status = msg =>
            {
                if (msg == "[1] 홍길동 처리 중...") _bot.Pause();
                if (msg == "[2] 김철 처리 중...") _bot.RequestStop();
            };
            var run = Task.Run(() => _bot.ProcessYangsodoTax(_log.Add, (c, t) => done = c));

            Assert.True(SpinWait.SpinUntil(() => done == 1, 60000));
            Thread.Sleep(2000);
            Assert.Equal(1, done);
            Assert.True(_bot.IsPaused);

            _bot.Resume();
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(60000)));
            Assert.Equal(2, done);
            Assert.Equal(new[] { "홍길동", "김철" }, _bot.Session.Results.Select(r => r.Name));
            Assert.DoesNotContain(_bot.Session.Results, r => r.IsFailure);
        }

        [Fact]
        public void SingleStepCallsOpenTheReportsAndClickTheBunnapButton()
        {
            string main = _driver.CurrentWindowHandle;
            _driver.FindElement(By.CssSelector("#tblMain tbody tr a.grid")).Click();   // 홍길동's 출력

            Assert.True(_bot.ClickSingoseoButton(_log.Add));
            Assert.True(_bot.ClickNapbuseoButton(_log.Add));
            Assert.True(SpinWait.SpinUntil(() => _driver.WindowHandles.Count == 3, 10000));
            var titles = _driver.WindowHandles.Where(h => h != main)
                .Select(h => _driver.SwitchTo().Window(h).Title).OrderBy(t => t).ToList();
            Assert.Equal(new[] { "OZ Report Viewer - 납부서", "OZ Report Viewer - 신고서" }, titles);
            _driver.SwitchTo().Window(main);

            Assert.True(_bot.ClickBunnapButton(_log.Add));
            Assert.Equal("분납 신고 화면입니다.", _driver.FindElement(By.Id("bunnapMsg")).Text);

            _log.Clear();
            _bot.DumpClickableElements(_log.Add);
            Assert.Contains("text=분납 신고", _log[0]);
        }
    }
}
