/*
 * Drives a Chrome browser through Selenium over a paged result table on a tax site, and exports
 * each row's 신고서 and 납부서 as PDFs into per-customer folders. ProcessYangsodoTax is the main loop:
 * it collects the visible rows, passes each one to DownloadRowDocuments, records the outcome in
 * Session, and moves on through GoToNextPage. For each document a print popup is opened, then a
 * viewer window, and HandleOzWindow and HandleOzSaveExport export the document and move the new
 * file. New windows are found by comparing window-handle lists taken before and after a click.
 * StartBrowser must run before the page and processing methods, and Pause, Resume and RequestStop
 * steer the loop through a shared gate and flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Interactions;

namespace WetaxAutomation
{
    public class WetaxBot : IWetaxBotService, IDisposable
    {
        /// <summary>
        /// Read once when the type is initialised, so changing the environment variable afterwards
        /// has no effect on a running process.
        /// </summary>
        private static readonly string SITE_URL = Environment.GetEnvironmentVariable("WETAX_SITE_URL") ?? "https://www.wetax.go.kr";
        /// <summary>
        /// Static initialisers run in text order, so SITE_URL is already set when this path is
        /// appended to it.
        /// </summary>
        private static readonly string URL_YANGSODO = SITE_URL + "/etr/lit/b0703/B070302M01.do";

        /// <summary>
        /// Assigned only by StartBrowser and reset to null by CleanupDriver, which is the state
        /// IsBrowserOpen and the public guards test.
        /// </summary>
        private IWebDriver _driver = null!;
        private string _mainWindowHandle = null!;
        /// <summary>
        /// Starts signalled, so Wait returns at once until Pause resets it; the processing loop
        /// then blocks at its next Wait call.
        /// </summary>
        private readonly ManualResetEventSlim _pauseGate = new(initialState: true);
        /// <summary>
        /// Volatile because RequestStop can set it from a thread other than the one running
        /// ProcessYangsodoTax's loop.
        /// </summary>
        private volatile bool _stopRequested;
        private bool _disposed;

        // WetaxSession: 다운로드 결과 기록
        public WetaxSession Session { get; } = new();

        // 런타임 설정
        public AppSettings Settings { get; set; } = new();

        public WetaxBot(AppSettings? settings = null)
        {
            // A null argument makes the bot load its own settings.
            Settings = settings ?? AppSettings.Load();

            // 다운로드 폴더 자동 생성 시도
            try
            {
                // A failure here is swallowed; HandleOzWindow and MovePdfToDownload create their
                // target folders again when they need them.
                if (!Directory.Exists(Settings.DownloadFolder))
                    Directory.CreateDirectory(Settings.DownloadFolder);
            }
            catch { /* 공유 드라이브 등 접근 불가 환경 무시 */ }
        }

        // =====================================================================
        #region Smart Wait

        private bool SmartWait(Func<bool> condition, int maxMs, Action<string>? log = null, string? desc = null)
        {
            // The condition is checked before each 300 ms sleep, so maxMs 3000 gives ten checks,
            // at 0, 300, … 2700 ms, before returning false; a maxMs of zero or less checks nothing
            // and returns false at once.
            for (int waited = 0; waited < maxMs; waited += 300)
            {
                // An exception thrown by the condition, such as a stale element, counts as "not
                // yet" and the polling goes on.
                try { if (condition()) return true; } catch { }
                Thread.Sleep(300);
            }
            // The message is written only on timeout, and callers that pass no log time out
            // silently.
            log?.Invoke($"   [타임아웃] {desc ?? "SmartWait"} ({maxMs}ms 초과)");
            return false;
        }

        private object? Js(string script, params object[] args)
            => ((IJavaScriptExecutor)_driver).ExecuteScript(script, args);

        #endregion

        // =====================================================================
        #region 브라우저 시작

        public void StartBrowser()
        {
            // Reading WindowHandles fails when the session is gone, for example after the window
            // was closed by hand, and the driver is then dropped so a new one is created below.
            if (_driver != null)
            {
                try { _ = _driver.WindowHandles; }
                catch { CleanupDriver(); }
            }

            if (_driver == null)
            {
                var options = new ChromeOptions();
                options.AddArgument("--start-maximized");
                options.AddArgument("--disable-blink-features=AutomationControlled");
                options.AddExcludedArgument("enable-automation");
                _driver = new ChromeDriver(options);

                _mainWindowHandle = _driver.CurrentWindowHandle;

                // 팝업 허용 CDP 명령 실행
                try
                {
                    var driver = (ChromeDriver)_driver;
                    // Grants the popups permission over CDP so the windows the site opens for
                    // viewers are allowed; if the command fails, Chrome's own popup setting
                    // applies.
                    driver.ExecuteCdpCommand("Browser.setPermission", new Dictionary<string, object>
                    {
                        { "permission", new Dictionary<string, object> { { "name", "popups" } } },
                        { "setting", "granted" }
                    });
                }
                catch (Exception) { } // CDP 명령 실패 시 무시

                // The browser is left on the login page, and nothing here fills in or submits a
                // login.
                _driver.Navigate().GoToUrl(SITE_URL + "/login.do");
            }
        }

        /// <summary>
        /// Waits a fixed DelayPageLoad instead of polling; the date range and search are then left
        /// to the user, as the final log line says.
        /// </summary>
        public void GoToYangsodoPage(Action<string>? log = null)
        {
            if (_driver == null) throw new InvalidOperationException("브라우저가 열려있지 않습니다.");

            log?.Invoke("  위택스 양도소득분 신고내역 페이지로 이동 중...");
            _driver.Navigate().GoToUrl(URL_YANGSODO);
            Thread.Sleep(DelayPageLoad);
            log?.Invoke("  이동 완료. 날짜 범위를 직접 설정하고 조회 후 [일괄 다운로드]를 클릭하세요.");
        }

        /// <summary>
        /// Quit errors are ignored so the fields are always reset, and the next StartBrowser builds
        /// a fresh driver.
        /// </summary>
        private void CleanupDriver()
        {
            try { _driver?.Quit(); }
            catch { }
            _driver        = null!;
            _mainWindowHandle = null!;
        }

        public bool IsBrowserOpen => _driver != null;

        #endregion

        // =====================================================================
        #region 일괄 다운로드

        public bool IsPaused => !_pauseGate.IsSet;

        /// <summary>
        /// Only checked between pages and rows, so the row being processed finishes first;
        /// ProcessYangsodoTax clears the flag when it starts, so a stop requested before a run is
        /// discarded.
        /// </summary>
        public void RequestStop() => _stopRequested = true;

        /// <summary>
        /// Does not interrupt work in progress; the loop blocks the next time it reaches
        /// _pauseGate.Wait.
        /// </summary>
        public void Pause()  => _pauseGate.Reset();
        public void Resume() => _pauseGate.Set();

        // GUI에서 설정
        public int       TrialLimit             { get; set; } = 0;
        /// <summary>
        /// ProcessYangsodoTax copies these callbacks into locals when it starts, so replacing or
        /// clearing them during a run does not affect that run.
        /// </summary>
        public Action<string>? Invoke_UI        { get; set; }
        public Action<string>? Invoke_Status    { get; set; }
        public Action?         Invoke_Error     { get; set; }
        public Action?         Invoke_TrialLimitReached { get; set; }

        // 파일 저장 경로 (Settings 프록시)
        public string OzSaveFolder  => Settings.OzSaveFolder;
        /// <summary>
        /// OzSaveFolder is the folder scanned for freshly exported PDFs, and DownloadFolder is the
        /// target of MovePdfToDownload; both read Settings on every access, so a changed Settings
        /// object applies at once.
        /// </summary>
        public string DownloadFolder => Settings.DownloadFolder;

        // 딜레이 (ms) — Settings 프록시
        private int DelayShort      => Settings.DelayShort;
        /// <summary>
        /// Each delay is read from Settings at the moment it is used, so edits made while a run is
        /// active take effect at the next wait.
        /// </summary>
        private int DelayPageLoad   => Settings.DelayPageLoad;
        private int DelayPopupOpen  => Settings.DelayPopupOpen;
        private int DelayPopupRender=> Settings.DelayPopupRender;
        private int DelayAfterSave  => Settings.DelayAfterSave;

        // =====================================================================
        #region SmartWait 기반 PDF 관리

        internal string[] GetCurrentPdfFiles(string folder)
        {
            // A missing folder yields an empty list, so every file found there later counts as
            // new.
            if (!Directory.Exists(folder)) return Array.Empty<string>();
            // Only files directly in the folder that match *.pdf are listed; subfolders are not
            // searched.
            return Directory.GetFiles(folder, "*.pdf");
        }

        /// <summary>
        /// Returns the first listed path that is missing from the before snapshot, comparing exact
        /// path strings, or null on timeout; with before {a.pdf} and a listing {a.pdf, b.pdf} the
        /// result is b.pdf. A file can be reported while it is still being written, so callers wait
        /// for exclusive access afterwards.
        /// </summary>
        internal string? WaitForNewPdf(string[] before, int maxMs, Action<string>? log, string context)
        {
            // Written from inside the lambda, so it carries the match out of SmartWait, which
            // itself returns only a bool.
            string? found = null;
            SmartWait(
                condition: () =>
                {
                    var current = GetCurrentPdfFiles(OzSaveFolder);
                    foreach (var f in current)
                        if (!Array.Exists(before, p => p == f)) { found = f; return true; }
                    return false;
                },
                maxMs: maxMs,
                log: log,
                desc: $"[{context}] 새 PDF 파일 감지"
            );
            return found;
        }

        /// <summary>
        /// Errors are logged and not rethrown, so the caller cannot tell whether the move happened.
        /// </summary>
        internal void MovePdfToDownload(string srcPath, string destName, Action<string>? log)
        {
            try
            {
                if (!Directory.Exists(DownloadFolder))
                    Directory.CreateDirectory(DownloadFolder);

                // Collisions get a numeric suffix: if a.pdf and a_1.pdf exist, the file becomes
                // a_2.pdf.
                string destPath = Path.Combine(DownloadFolder, destName);
                int suffix = 1;
                while (File.Exists(destPath))
                {
                    // The base name comes from destName on every pass, so suffixes replace each
                    // other instead of piling up as a_1_2; the suffixed name always ends in .pdf
                    // whatever destName's extension.
                    string nameOnly = Path.GetFileNameWithoutExtension(destName);
                    destPath = Path.Combine(DownloadFolder, $"{nameOnly}_{suffix}.pdf");
                    suffix++;
                }

                // 이동 가능 여부를 SmartWait로 확인
                SmartWait(
                    condition: () =>
                    {
                        // An exclusive open succeeds only once no other process holds the file,
                        // which marks the download as finished.
                        try { using (File.Open(srcPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { return true; } }
                        catch { return false; }
                    },
                    maxMs: 5000
                );

                // Runs even when the five-second wait timed out; a locked file then makes Move
                // throw into the catch below.
                File.Move(srcPath, destPath);
                log?.Invoke($"   [저장] {Path.GetFileName(destPath)}");
            }
            catch (Exception ex)
            {
                log?.Invoke($"   [저장 오류] {destName}: {ex.Message}");
            }
        }

        #endregion

        public void Dispose()
        {
            // Suppressing finalisation matches the standard pattern; this class declares no
            // finaliser of its own.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless.
            if (_disposed) return;
            if (disposing)
            {
                Invoke_UI = null;
                Invoke_Status = null;
                Invoke_Error = null;
                // Setting the gate before disposing it releases a thread blocked in the processing
                // loop's Wait.
                _pauseGate.Set();
                _pauseGate.Dispose();
                // Quits the browser and clears the driver fields.
                CleanupDriver();
            }
            _disposed = true;
        }

        // =====================================================================

        internal void DownloadRowDocuments(IWebElement row, string name, Action<string>? log,
                                           WetaxRowResult? rowResult = null)
        {
            // 출력 버튼 유무 확인
            bool hasPrintBtn = false;
            // The row counts as having a print button if any matching element is displayed;
            // elements that throw while being checked count as hidden.
            try
            {
                hasPrintBtn = row.FindElements(By.CssSelector(
                    "i.ico-report, a.grid.tooltipstered"
                )).Any(e => { try { return e.Displayed; } catch { return false; } });
            }
            catch (Exception) { }

            // Only NoButton is set here; the document flags keep their default values.
            if (!hasPrintBtn)
            {
                log?.Invoke($"  └── [{name}] 출력 버튼 없음 → 스킵");
                if (rowResult != null) rowResult.NoButton = true;
                return;
            }

            // Both snapshots are taken before the print click so a window it opens shows up as a
            // new handle.
            string  mainWindow    = _driver.CurrentWindowHandle;
            var     beforeHandles = _driver.WindowHandles.ToList();

            // Returns without touching rowResult, so the row keeps whatever default flags StartRow
            // gave it.
            if (!ClickPrintIconButton(row, name, log))
            {
                log?.Invoke($"  └── [{name}] 출력 버튼 못 찾음");
                return;
            }

            // A fixed pause gives the click time to open either a popup or a viewer window before
            // the handle check.
            Thread.Sleep(DelayShort);

            // Case A: 팝업 없이 OZ 창 바로 열림
            var directOZ = _driver.WindowHandles.Except(beforeHandles).ToList();
            // Case A: a new window right after the print click is treated as the 신고서 viewer, and
            // Ok납부서 is set true so the missing 납부서 does not mark the row as failed.
            if (directOZ.Count > 0)
            {
                log?.Invoke($"  │ [{name}] OZ 직접 열림 (팝업 없음) → 신고서만 처리");
                bool ok = HandleOzWindow(directOZ[0], mainWindow, name, "신고서", log);
                if (rowResult != null) { rowResult.Ok신고서 = ok; rowResult.Ok납부서 = true; }
                return;
            }

            // Case B: 팝업 감지 (ping.js openReport 방식)
            // 신고서: a.button.small.navy + onclick에 ",'Y'" 없음 → 뷰어 띄우기
            // 납부서: a.button.small.navy + onclick에 ",'Y'" 있음 → 뷰어 띄우기
            var (singoseoLink, napbuseoOc) = CollectPopupButtons(log);

            // ── 신고서 처리 (팝업 버튼 클릭) ──
            bool ok신고서 = false;
            // Case B: a new handle snapshot is taken for each document because the previous viewer
            // has been closed in the meantime.
            if (singoseoLink != null)
            {
                var tsBaseHandles = _driver.WindowHandles.ToList();

                // An Actions click can fail, for example when the element is covered, and a script
                // click is the fallback.
                try { new Actions(_driver).MoveToElement(singoseoLink).Click().Perform(); }
                catch { Js("arguments[0].click();", singoseoLink); }
                log?.Invoke($"  │ [{name}] 신고서 버튼 클릭");

                Thread.Sleep(DelayShort);
                // The new window is looked for relative to the snapshot taken just before this
                // click.
                var ozHandle신고서 = WaitForOzViewer(tsBaseHandles, log);
                ok신고서 = ozHandle신고서 != null &&
                           HandleOzWindow(ozHandle신고서, mainWindow, name, "신고서", log);
            }
            else
            {
                log?.Invoke($"  │ [{name}] 신고서 버튼 없음 → 스킵");
                // Without a 신고서 button this counts as success only when a 납부서 was found; if
                // neither was found, both flags end up false.
                ok신고서 = napbuseoOc != null;
            }
            if (rowResult != null) rowResult.Ok신고서 = ok신고서;

            // Gives the page time to settle after the viewer window closes, before the 납부서 is
            // opened.
            Thread.Sleep(DelayShort);

            // ── 납부서 처리 (onclick 직접 실행) ──
            bool ok납부서 = false;
            // The 납부서 is opened by running its onclick text instead of clicking, and an empty
            // string counts as absent here even though CollectPopupButtons reports it as found.
            if (!string.IsNullOrEmpty(napbuseoOc))
            {
                var tsBaseHandles2 = _driver.WindowHandles.ToList();

                // onclick 핸들러 직접 실행 (return false 제거 후 eval)
                log?.Invoke($"  │ [{name}] 납부서 onclick 직접 실행");
                try
                {
                    // Removes "return false" and trims semicolons and spaces, so
                    // "openReport('x','Y');return false;" becomes "openReport('x','Y')" and is
                    // then run inside an anonymous function.
                    string safeOc = System.Text.RegularExpressions.Regex
                        .Replace(napbuseoOc, @"\breturn\s+false\s*;?", "").Trim(';').Trim();
                    Js($"(function(){{ {safeOc}; }})()");
                }
                catch (Exception ex)
                {
                    // A script error is only logged, and the viewer wait below still runs and
                    // decides the result.
                    log?.Invoke($"  │ [{name}] 납부서 onclick 실행 오류: {ex.Message}");
                }

                Thread.Sleep(DelayShort);
                var ozHandle납부서 = WaitForOzViewer(tsBaseHandles2, log);
                ok납부서 = ozHandle납부서 != null &&
                           HandleOzWindow(ozHandle납부서, mainWindow, name, "납부서", log);
                if (!ok납부서 && log != null)
                    log.Invoke($"  │ [{name}] 납부서 OZ 창 미감지");
            }
            else
            {
                log?.Invoke($"  │ [{name}] 납부서 없음 → 스킵");
                // Mirror of the 신고서 rule: with no 납부서 this counts as success only when a 신고서
                // button exists.
                ok납부서 = singoseoLink != null;
            }
            if (rowResult != null) rowResult.Ok납부서 = ok납부서;
        }

        // ping.js 방식: 팝업 열린 상태에서 DOM 검색 (신고서: no ,'Y', 납부서: ,'Y')
        // JS 읽기 전용 조회는 슬로우 스크립트에서도 재시도 가능
        private (IWebElement? singoseoLink, string? napbuseoOnclick) CollectPopupButtons(Action<string>? log)
        {
            IWebElement? singoseo = null;
            string? napbuseoOc = null;

            // Visibility is a non-zero bounding box, which also accepts elements that Selenium's
            // Displayed might reject.
            bool IsVisible(IWebElement el)
            {
                try { return (bool)(Js("var r=arguments[0].getBoundingClientRect(); return r.width>0&&r.height>0;", el) ?? false); }
                catch { return false; }
            }

            // Polls for up to three seconds and stops as soon as either document is found, so one
            // found early can end the wait before the other appears.
            SmartWait(() =>
            {
                try
                {
                    // First pass: anchors whose trimmed text is exactly 신고서 or 납부서, and within
                    // each kind the first visible one wins.
                    foreach (var el in _driver.FindElements(By.TagName("a")))
                    {
                        try
                        {
                            string text = el.Text.Trim();
                            if (text == "신고서" && singoseo == null && IsVisible(el))
                                singoseo = el;
                            if (text == "납부서" && napbuseoOc == null && IsVisible(el))
                                napbuseoOc = el.GetAttribute("onclick") ?? el.GetAttribute("href") ?? "";
                        }
                        catch { }
                    }

                    // Second pass, only while something is still missing: visible navy buttons
                    // whose handler contains openReport.
                    if (singoseo == null || napbuseoOc == null)
                    {
                        foreach (var el in _driver.FindElements(By.CssSelector("a.button.small.navy")))
                        {
                            if (!IsVisible(el)) continue;
                            string oc = el.GetAttribute("onclick") ?? el.GetAttribute("href") ?? "";
                            if (!oc.Contains("openReport")) continue;

                            // A 'Y' argument, single- or double-quoted and with or without a space
                            // after the comma, marks the 납부서 call; any other openReport button is
                            // taken as the 신고서.
                            bool isNapbu = oc.Contains(",'Y'") || oc.Contains(", 'Y'") ||
                                          oc.Contains(",\"Y\"") || oc.Contains(", \"Y\"");
                            if (!isNapbu && singoseo   == null) singoseo   = el;
                            if ( isNapbu && napbuseoOc == null) napbuseoOc = oc;
                        }
                    }

                    return singoseo != null || napbuseoOc != null;
                }
                catch { return false; }
            }, maxMs: 3000, log: null);

            // The onclick text is cut to 60 characters for the log.
            if (log != null)
                log.Invoke($"  │ [팝업] 신고서={singoseo != null}, " +
                           $"납부서 onclick={(napbuseoOc != null ? napbuseoOc[..Math.Min(napbuseoOc.Length, 60)] : "없음")}");

            return (singoseo, napbuseoOc);
        }

        /// <summary>
        /// 1개 문서(신고서 or 납부서) 다운로드.
        /// 반환: 저장 완료 or 문서 없음(정상 스킵) = true / OZ창 감지됐는데 저장 실패 = false
        /// </summary>
        private bool DownloadOneDocument(IWebElement row, string name, string docType, Action<string>? log)
        {
            // Handles one document per call and clicks the row's print button again each time,
            // unlike DownloadRowDocuments, which handles both documents from one popup.
            log?.Invoke($"  │ [{name}] {docType} 다운로드 시작");
            string mainWindow = _driver.CurrentWindowHandle;

            try
            {
                var beforeHandles = _driver.WindowHandles.ToList();

                if (!ClickPrintIconButton(row, name, log))
                {
                    log?.Invoke($"  └── [{name}] {docType} 출력 버튼 못 찾음 → 스킵");
                    return false;
                }

                Thread.Sleep(DelayShort);
                var directOZ = _driver.WindowHandles.Except(beforeHandles).ToList();
                if (directOZ.Count > 0)
                {
                    // When the viewer opens directly, the row has only a 신고서, so a 납부서 request
                    // closes that window and reports a normal skip.
                    if (docType == "납부서")
                    {
                        try { _driver.SwitchTo().Window(directOZ[0]); _driver.Close(); _driver.SwitchTo().Window(mainWindow); }
                        catch { }
                        log?.Invoke($"  └── [{name}] 납부서 없음 (신고서만 존재) → 스킵");
                        return true;
                    }
                    log?.Invoke($"  │ [{name}] OZ 직접 열림 (팝업 없음)");
                    return HandleOzWindow(directOZ[0], mainWindow, name, docType, log);
                }

                // A false result from ClickDocTypeButtonIfExists is treated as a skip here and
                // returns true.
                if (!ClickDocTypeButtonIfExists(docType, log))
                {
                    log?.Invoke($"  └── [{name}] {docType} 없음 → 스킵");
                    return true;
                }

                // The snapshot from before the print click still works as the base because Case A
                // found no new window.
                var ozHandle = WaitForOzViewer(beforeHandles, log);
                if (ozHandle == null)
                {
                    log?.Invoke($"  └── [{name}] {docType} OZ 뷰어 창 미감지 → 스킵");
                    return false;
                }

                return HandleOzWindow(ozHandle, mainWindow, name, docType, log);
            }
            catch (Exception ex)
            {
                log?.Invoke($"  └── [{name}] {docType} 오류: {ex.Message}");
                try
                {
                    // Switches back to the main window only if it still exists, so later rows run
                    // in the right context.
                    if (_driver.WindowHandles.Contains(mainWindow))
                        _driver.SwitchTo().Window(mainWindow);
                }
                catch (Exception) { }
                return false;
            }
        }

        /// <summary>
        /// Switches to the viewer, exports the document to a unique path in the customer's folder,
        /// closes the viewer and returns to mainHandle; an exception in the first switch propagates
        /// to the caller.
        /// </summary>
        private bool HandleOzWindow(string ozHandle, string mainHandle, string name, string docType, Action<string>? log)
        {
            _driver.SwitchTo().Window(ozHandle);
            log?.Invoke($"  │ [{name}] OZ 뷰어 전환");

            // OZ 툴바 렌더링 대기 (SmartWait 대신 딜레이 사용: 툴바 버튼이 JS 렌더링이라 조기 감지 불가)
            Thread.Sleep(DelayPopupRender);

            // Folder and file name come from Settings using the row's name.
            string customerFolder = Settings.GetCustomerFolder(name);
            if (!Directory.Exists(customerFolder))
                Directory.CreateDirectory(customerFolder);

            string destPath = Path.Combine(customerFolder, Settings.GetFileName(docType, name) + ".pdf");
            // An existing file is never overwritten; a suffix is added instead.
            destPath = GetUniqueFilePath(destPath);

            bool saved = HandleOzSaveExport(name, destPath, log);

            Thread.Sleep(DelayShort);
            // Close acts on the current window, which is the viewer; switching back afterwards is
            // needed because the driver otherwise stays on the closed window.
            try { _driver.Close(); } catch { }
            _driver.SwitchTo().Window(mainHandle);

            if (saved)
                log?.Invoke($"  └── [{name}] {docType} 완료 → {Path.GetFileName(destPath)}");
            else
                log?.Invoke($"  └── [{name}] {docType} 저장 처리 실패");

            return saved;
        }

        /// <summary>
        /// The steps run in order: dismiss a print-range dialog, open the save dialog, choose PDF,
        /// snapshot the save folder, confirm, wait for the new file, wait for write access, then
        /// move it to destPath.
        /// </summary>
        private bool HandleOzSaveExport(string name, string destPath, Action<string>? log)
        {
            DismissPrintRangeIfPresent(name, log);
            if (!ClickOzSaveButton(name, log)) return false;

            // The export dialog counts as open once its file-type select is displayed.
            bool dialogVisible = SmartWait(
                condition: () =>
                {
                    try { return _driver.FindElement(By.Id("oztab_exportdlg_filetype")).Displayed; }
                    catch { return false; }
                },
                maxMs: 5000,
                log: log,
                desc: $"[{name}] OZ 내보내기 대화상자"
            );

            if (!dialogVisible)
            {
                log?.Invoke($"  │ [{name}] OZ 내보내기 대화상자 미감지");
                return false;
            }

            try
            {
                // Picks the first option whose text contains 'Adobe PDF' and fires change so the
                // dialog's own listeners react; if the select is missing, the script throws and
                // the catch below returns false.
                Js(@"
                    var sel = document.getElementById('oztab_exportdlg_filetype');
                    for (var i = 0; i < sel.options.length; i++) {
                        if (sel.options[i].text.indexOf('Adobe PDF') >= 0) {
                            sel.selectedIndex = i;
                            sel.dispatchEvent(new Event('change'));
                            break;
                        }
                    }
                ");
                log?.Invoke($"  │ [{name}] Adobe PDF 선택");
            }
            catch (Exception ex)
            {
                log?.Invoke($"  │ [{name}] Adobe PDF 선택 실패: {ex.Message}");
                return false;
            }

            // 확인 클릭 직전에 스냅샷
            var beforeFiles = GetCurrentPdfFiles(OzSaveFolder);
            // The folder snapshot is taken just before confirming, so files left by earlier rows
            // are not mistaken for this export.
            if (!ClickOzExportConfirm(name, log)) return false;

            // The timeout is DelayAfterSave plus ten seconds, so a DelayAfterSave of 2000 allows
            // 12000 ms, polled every 300 ms.
            string? downloaded = WaitForNewPdf(beforeFiles, DelayAfterSave + 10000, log, name);

            if (downloaded == null)
            {
                log?.Invoke($"  └── [{name}] 다운로드 파일 미감지");
                return false;
            }

            // 완전한 쓰기 완료 확인
            SmartWait(() =>
            {
                // The result is ignored, and the move below is attempted even after the five
                // seconds run out.
                try { using (File.Open(downloaded, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { return true; } }
                catch { return false; }
            }, maxMs: 5000);

            try
            {
                // Overwrite is off, so a file appearing at destPath in the meantime makes Move
                // throw; the export then stays in OzSaveFolder and false is returned.
                File.Move(downloaded, destPath, false);
                log?.Invoke($"  │ [{name}] 이동 완료: {Path.GetFileName(downloaded)} → {Path.GetFileName(destPath)}");
                return true;
            }
            catch (Exception ex)
            {
                log?.Invoke($"  │ [{name}] 파일 이동 실패: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Waits up to three seconds for a displayed 확인, 취소 or OK button, which adds that delay to
        /// every document that shows no such dialog.
        /// </summary>
        private void DismissPrintRangeIfPresent(string name, Action<string>? log)
        {
            bool dialogVisible = SmartWait(() =>
            {
                try
                {
                    return _driver.FindElements(By.XPath("//button[normalize-space(text())='확인' or normalize-space(text())='취소' or normalize-space(text())='OK']"))
                        .Any(b => b.Displayed);
                }
                catch { return false; }
            }, maxMs: 3000);

            if (!dialogVisible) return;

            try
            {
                // Only a cancel button is clicked; if just a 확인 or OK button is showing, the
                // dialog is left as it is.
                var cancelBtn = _driver.FindElements(By.XPath("//button[normalize-space(text())='취소' or normalize-space(text())='Cancel']"))
                    .FirstOrDefault(b => b.Displayed);
                if (cancelBtn != null)
                {
                    new Actions(_driver).MoveToElement(cancelBtn).Click().Perform();
                    log?.Invoke($"  │ [{name}] 인쇄 범위 대화상자 취소");
                    Thread.Sleep(DelayShort);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Four strategies are tried in turn: title attribute, element id, an img's alt text, and a
        /// script scan of the page. The first displayed match is clicked, and if nothing matches,
        /// the toolbar is dumped to the log.
        /// </summary>
        private bool ClickOzSaveButton(string name, Action<string>? log)
        {
            foreach (var title in new[] { "저장", "Save", "내보내기", "Export", "다운로드" })
            {
                try
                {
                    // FindElement returns only the first element with this title, so if that one
                    // is hidden, other elements with the same title are not tried.
                    var el = _driver.FindElement(By.CssSelector($"[title='{title}']"));
                    if (el.Displayed)
                    {
                        new Actions(_driver).MoveToElement(el).Click().Perform();
                        log?.Invoke($"  │ [{name}] OZ 저장 버튼 클릭 (title={title})");
                        Thread.Sleep(DelayShort);
                        return true;
                    }
                }
                catch (Exception) { }
            }

            foreach (var id in new[] { "btnSave", "btnExport", "btnDownload", "saveBtn", "exportBtn" })
            {
                try
                {
                    var el = _driver.FindElement(By.Id(id));
                    if (el.Displayed)
                    {
                        new Actions(_driver).MoveToElement(el).Click().Perform();
                        log?.Invoke($"  │ [{name}] OZ 저장 버튼 클릭 (id={id})");
                        Thread.Sleep(DelayShort);
                        return true;
                    }
                }
                catch (Exception) { }
            }

            try
            {
                var imgs = _driver.FindElements(By.TagName("img"));
                foreach (var img in imgs)
                {
                    string alt = img.GetAttribute("alt") ?? "";
                    // This branch does not check visibility and clicks the image's parent element.
                    if (alt.Contains("저장") || alt.Contains("내보내기") || alt.Contains("Save"))
                    {
                        var parent = img.FindElement(By.XPath(".."));
                        new Actions(_driver).MoveToElement(parent).Click().Perform();
                        log?.Invoke($"  │ [{name}] OZ 저장 버튼 클릭 (img alt={alt})");
                        Thread.Sleep(DelayShort);
                        return true;
                    }
                }
            }
            catch (Exception) { }

            try
            {
                // The script clicks the first anchor, button or titled element whose title plus
                // text contains a save keyword, whether visible or not, and reports the first 30
                // characters of that text.
                var result = Js(@"
                    var els = document.querySelectorAll('a, button, [onclick], [title]');
                    for (var i = 0; i < els.length; i++) {
                        var t = (els[i].getAttribute('title') || '') + (els[i].textContent || '');
                        if (t.indexOf('저장') >= 0 || t.indexOf('내보내기') >= 0 || t.indexOf('Save') >= 0) {
                            els[i].click();
                            return 'clicked:' + t.trim().substring(0, 30);
                        }
                    }
                    return 'not_found';
                ") as string;

                if (result?.StartsWith("clicked:") == true)
                {
                    log?.Invoke($"  │ [{name}] OZ 저장 버튼 JS 클릭: {result}");
                    Thread.Sleep(DelayShort);
                    return true;
                }
            }
            catch (Exception) { }

            DumpOzButtons(name, log);
            return false;
        }

        /// <summary>
        /// Three searches in order: a button whose class contains confirmButtonClass, a 확인 or OK
        /// button in a dialog button pane, then any visible 확인 or OK button on the page.
        /// </summary>
        private bool ClickOzExportConfirm(string name, Action<string>? log)
        {
            try
            {
                var btn = _driver.FindElement(By.CssSelector("button[class*='confirmButtonClass']"));
                if (btn.Displayed)
                {
                    new Actions(_driver).MoveToElement(btn).Click().Perform();
                    log?.Invoke($"  │ [{name}] OZ 내보내기 확인 클릭 (confirmButtonClass)");
                    Thread.Sleep(DelayShort);
                    return true;
                }
            }
            catch (Exception) { }

            try
            {
                var btn = _driver.FindElement(By.XPath(
                    "//div[contains(@class,'ui-dialog-buttonpane')]//button[normalize-space(text())='확인' or normalize-space(text())='OK']"
                ));
                if (btn.Displayed)
                {
                    new Actions(_driver).MoveToElement(btn).Click().Perform();
                    log?.Invoke($"  │ [{name}] OZ 내보내기 확인 클릭 (buttonpane)");
                    Thread.Sleep(DelayShort);
                    return true;
                }
            }
            catch (Exception) { }

            try
            {
                var btn = _driver.FindElements(By.XPath(
                    "//button[normalize-space(text())='확인' or normalize-space(text())='OK']"
                )).FirstOrDefault(b => b.Displayed);
                if (btn != null)
                {
                    new Actions(_driver).MoveToElement(btn).Click().Perform();
                    log?.Invoke($"  │ [{name}] OZ 내보내기 확인 클릭 (text fallback)");
                    Thread.Sleep(DelayShort);
                    return true;
                }
            }
            catch (Exception) { }

            log?.Invoke($"  │ [{name}] OZ 내보내기 확인 버튼 미감지");
            return false;
        }

        private void DumpOzButtons(string name, Action<string>? log)
        {
            try
            {
                // Lists at most the first 40 candidate elements with their id, title, alt and
                // first 15 characters of text.
                var html = Js(@"
                    var els = document.querySelectorAll('a, button, img, [onclick], [title]');
                    var result = [];
                    for (var i = 0; i < Math.min(els.length, 40); i++) {
                        var e = els[i];
                        result.push(e.tagName
                            + ' id=' + (e.id || '-')
                            + ' title=' + (e.getAttribute('title') || '-')
                            + ' alt=' + (e.getAttribute('alt') || '-')
                            + ' text=' + e.textContent.trim().substring(0, 15));
                    }
                    return result.join('\n');
                ") as string;
                log?.Invoke($"  │ [{name}] OZ 저장 버튼 미감지. DOM:\n{html}");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Every search runs inside the row element, so print buttons in other rows are never
        /// picked.
        /// </summary>
        private bool ClickPrintIconButton(IWebElement row, string name, Action<string>? log)
        {
            // 셀렉터 1: <i class="ico-report">를 감싼 <a> 클릭
            try
            {
                var icon = row.FindElement(By.CssSelector("i.ico-report"));
                if (icon.Displayed)
                {
                    // The icon itself is not the link, so its parent anchor is clicked.
                    var parentA = icon.FindElement(By.XPath(".."));
                    new Actions(_driver).MoveToElement(parentA).Click().Perform();
                    log?.Invoke($"  │ [{name}] 출력 버튼 클릭 (i.ico-report)");
                    return true;
                }
            }
            catch (Exception) { }

            // 셀렉터 2: a.grid.tooltipstered (클래스 직접)
            try
            {
                var link = row.FindElement(By.CssSelector("a.grid.tooltipstered"));
                if (link.Displayed)
                {
                    new Actions(_driver).MoveToElement(link).Click().Perform();
                    log?.Invoke($"  │ [{name}] 출력 버튼 클릭 (a.grid.tooltipstered)");
                    return true;
                }
            }
            catch (Exception) { }

            // 셀렉터 3~6: 일반 fallback
            string[] fallbacks = new[]
            {
                "a[href*='void']", "input[type='image']", "img[src*='print']",
                "img[alt*='출력']", "a[onclick*='print']", "button[title*='출력']"
            };
            foreach (var css in fallbacks)
            {
                try
                {
                    // Fallback selectors are tried in array order, and the first displayed match
                    // is clicked.
                    var el = row.FindElement(By.CssSelector(css));
                    if (el.Displayed)
                    {
                        new Actions(_driver).MoveToElement(el).Click().Perform();
                        log?.Invoke($"  │ [{name}] 출력 버튼 클릭 ({css})");
                        return true;
                    }
                }
                catch (Exception) { }
            }

            // 디버그: 행 내 td 수 및 내용 출력
            try
            {
                var tds = row.FindElements(By.TagName("td"));
                log?.Invoke($"  │ [{name}] 출력 버튼 못 찾음. td 수: {tds.Count}");
                // Logs at most the first five cells, cut to 100 characters, and skips cells with
                // five or fewer characters of HTML.
                for (int d = 0; d < Math.Min(tds.Count, 5); d++)
                {
                    try
                    {
                        string html = tds[d].GetAttribute("innerHTML") ?? "";
                        if (html.Length > 5)
                            log?.Invoke($"    td[{d}]: {html[..Math.Min(html.Length, 100)]}");
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            return false;
        }

        /// <summary>
        /// Returns true when a button was clicked or when no report link exists at all, which is
        /// taken to mean the viewer opened directly. Returns false only when links exist but could
        /// not be opened, and in that case closes the popup first.
        /// </summary>
        private bool ClickDocTypeButtonIfExists(string docType, Action<string>? log)
        {
            bool isNapbuseo = docType == "납부서";

            // ① 표준 셀렉터로 즉시 탐색 (텍스트 + class + title=' 출력 새창')
            IWebElement? btn = null;
            // Polls up to three seconds through three searches: exact anchor text, the "<docType>
            // 출력 새창" title, then navy openReport buttons whose 'Y' flag matches the document type.
            SmartWait(() =>
            {
                bool IsVisible(IWebElement el)
                {
                    try { return (bool)(Js("var r=arguments[0].getBoundingClientRect(); return r.width>0&&r.height>0;", el) ?? false); }
                    catch { return false; }
                }
                try
                {
                    // (a) 텍스트 일치 + visible
                    foreach (var el in _driver.FindElements(By.TagName("a")))
                    {
                        try
                        {
                            if (el.Text.Trim() != docType) continue;
                            if (IsVisible(el)) { btn = el; return true; }
                        }
                        catch { }
                    }
                    // (b) title="신고서 출력 새창" / "납부서 출력 새창"
                    var titleBtn = _driver.FindElements(By.CssSelector($"a[title='{docType} 출력 새창']"))
                        .FirstOrDefault(IsVisible);
                    if (titleBtn != null) { btn = titleBtn; return true; }

                    // (c) a.button.small.navy onclick/href openReport 패턴
                    foreach (var el in _driver.FindElements(By.CssSelector("a.button.small.navy")))
                    {
                        // Concatenating strings in C# treats a null attribute as empty, so no null
                        // check is needed before Contains.
                        string oc = el.GetAttribute("onclick") + el.GetAttribute("href");
                        if (!oc.Contains("openReport")) continue;
                        bool isNapbu = oc.Contains(",'Y'") || oc.Contains(", 'Y'")
                                     || oc.Contains(",\"Y\"") || oc.Contains(", \"Y\"");
                        // A 납부서 request accepts only calls with the 'Y' flag, and a 신고서 request
                        // only calls without it.
                        if (isNapbuseo == isNapbu && IsVisible(el)) { btn = el; return true; }
                    }
                    return false;
                }
                catch { return false; }
            }, maxMs: 3000);

            if (btn != null)
            {
                // Same click fallback as elsewhere: Actions first, then a script click if Actions
                // throws.
                try { new Actions(_driver).MoveToElement(btn).Click().Perform(); }
                catch { Js("arguments[0].click();", btn); }
                log?.Invoke($"  │ [{docType}] 팝업 버튼 클릭");
                return true;
            }

            // ② JS 클릭 진단
            string? jsResult = null;
            try
            {
                // Doubled quotes in this verbatim string become single quotes in the script, so
                // the four indexOf checks look for ,'Y' , 'Y' ,"Y" and , "Y"; doubled braces stay
                // single braces. The script clicks the first visible link that matches, runs
                // javascript: hrefs directly, and otherwise returns not_found with every report
                // link it saw.
                jsResult = Js($@"
                    var isNap = {(isNapbuseo ? "true" : "false")};
                    var aAll = document.querySelectorAll('a');
                    var reportLinks = [];

                    for (var i = 0; i < aAll.length; i++) {{
                        var a   = aAll[i];
                        var txt = a.textContent.trim();
                        var oc  = a.getAttribute('onclick') || '';
                        var hr  = a.getAttribute('href')   || '';
                        var ttl = a.getAttribute('title')  || '';

                        var isReport = oc.indexOf('openReport') >= 0
                                    || hr.indexOf('openReport') >= 0
                                    || ttl.indexOf('출력 새창') >= 0
                                    || txt === '신고서' || txt === '납부서';
                        if (!isReport) continue;

                        var combined = oc + hr;
                        var hasY = combined.indexOf("",'Y'"") >= 0 || combined.indexOf("", 'Y'"") >= 0
                                || combined.indexOf("",\""Y\"""") >= 0 || combined.indexOf("", \""Y\"""") >= 0;
                        var r = a.getBoundingClientRect();
                        reportLinks.push('txt=' + txt + ' ttl=' + ttl + ' hasY=' + hasY
                                       + ' visible=' + (r.width > 0)
                                       + ' oc=' + oc.substring(0,50));

                        if (r.width > 0) {{
                            // 텍스트로 직접 매칭 (가장 신뢰성 높음)
                            if (isNap && txt === '납부서') {{ a.click(); return 'clicked_txt:납부서'; }}
                            if (!isNap && txt === '신고서') {{ a.click(); return 'clicked_txt:신고서'; }}
                            // onclick 패턴 매칭
                            if (isNap === hasY) {{
                                if (hr.indexOf('javascript:') === 0) {{
                                    try {{ eval(hr.replace('javascript:','')); return 'clicked_href:' + hr.substring(0,60); }} catch(e) {{}}
                                }}
                                a.click();
                                return 'clicked_js:' + txt;
                            }}
                        }}
                    }}

                    // 팝업 감지 (참고용)
                    var tsBase = document.querySelector('.tooltipster-base');
                    var tsDisp = tsBase ? getComputedStyle(tsBase).display : 'no_tooltipster';
                    return 'not_found|links=[' + reportLinks.join('; ') + ']|tooltipster=' + tsDisp;
                ") as string;
            }
            catch (Exception ex) { log?.Invoke($"  │ [{docType}] JS 오류: {ex.Message}"); }

            log?.Invoke($"  │ [{docType}] JS 결과: {jsResult}");
            // Any result starting with "clicked", whether by text, href or script, counts as
            // opened.
            if (jsResult?.StartsWith("clicked") == true)
                return true;

            // ③ 신고서/납부서 openReport 링크는 실제로 존재함 → 버튼이 CSS 숨김 상태일 수 있음
            // JS로 href를 직접 실행해서 재시도
            bool linkExists = jsResult?.Contains("txt=신고서") == true ||
                              jsResult?.Contains("txt=납부서") == true ||
                              jsResult?.Contains("openReport") == true;

            // The check looks inside the diagnostic string; a null result from a script error also
            // counts as no link, so the method returns true.
            if (!linkExists)
            {
                // 링크 자체가 없으면 OZ가 바로 열렸거나 미지원 문서
                log?.Invoke($"  │ [{docType}] 신고서/납부서 링크 없음 → OZ 직접 열림 가정");
                return true;
            }

            // ④ 링크는 있지만 버튼이 숨김 상태 → JS href/onclick 직접 실행으로 우회
            log?.Invoke($"  │ [{docType}] 버튼 숨김 상태 → JS 직접 openReport 실행");
            // The link exists but could not be clicked visibly, so its openReport handler is run
            // directly.
            if (TryDirectOpenReport(docType, log))
                return true;

            // ⑤ 팝업 닫아서 다음 행 오염 방지
            CloseDocTypePopup();
            return false;
        }

        private void CloseDocTypePopup()
        {
            // 팝업 닫기 버튼 탐색
            try
            {
                // A visible tooltip close button is preferred, and pressing Escape on the body is
                // the fallback; each waits 300 ms afterwards.
                var closeBtn = _driver.FindElements(By.CssSelector(
                    "a.tooltip-close, button.tooltip-close"))
                    .FirstOrDefault(b => b.Displayed);
                if (closeBtn != null)
                {
                    new Actions(_driver).MoveToElement(closeBtn).Click().Perform();
                    Thread.Sleep(300);
                    return;
                }
            }
            catch { }

            // Escape 키로 팝업 닫기 시도
            try
            {
                _driver.FindElement(By.TagName("body")).SendKeys(OpenQA.Selenium.Keys.Escape);
                Thread.Sleep(300);
            }
            catch { }
        }

        /// <summary>
        /// Runs the onclick of the first openReport anchor whose 'Y' flag matches docType, with
        /// return false removed, and ignores visibility. Only the single-quoted 'Y' forms are
        /// tested here.
        /// </summary>
        private bool TryDirectOpenReport(string docType, Action<string>? log)
        {
            // 신고서: ",'Y'" 없는 openReport 호출
            // 납부서: ",'Y'" 있는 openReport 호출
            string filterCode = docType == "납부서"
                ? "(oc.indexOf(\",'Y'\") >= 0 || oc.indexOf(\", 'Y'\") >= 0)"
                : "(oc.indexOf(\",'Y'\") < 0  && oc.indexOf(\", 'Y'\") < 0)";

            try
            {
                string directJs = $@"
                    var els = document.querySelectorAll('a[onclick*=""openReport""]');
                    for (var i = 0; i < els.length; i++) {{
                        var oc = els[i].getAttribute('onclick') || '';
                        if ({filterCode}) {{
                            try {{
                                eval(oc.replace(/return\s+false;?/g, ''));
                                return 'ok:' + oc.substring(0, 60);
                            }} catch(e) {{ return 'eval_err:' + e.message; }}
                        }}
                    }}
                    return 'not_found:' + els.length;
                ";
                var res = Js(directJs) as string;
                log?.Invoke($"  │ [{docType}] JS openReport 직접 실행: {res}");
                // Only an "ok:" result counts; "eval_err:" and "not_found:" followed by the anchor
                // count both return false.
                return res?.StartsWith("ok:") ?? false;
            }
            catch (Exception ex)
            {
                log?.Invoke($"  │ [{docType}] JS 직접 실행 오류: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Polls for up to DelayPopupOpen ms and returns the first handle missing from
        /// beforeHandles, or null if none appears.
        /// </summary>
        private string? WaitForOzViewer(List<string> beforeHandles, Action<string>? log)
        {
            log?.Invoke($"  │ [OZ] 창 대기 시작 (기존창: {beforeHandles.Count}개)");
            string? found = null;
            SmartWait(() =>
            {
                foreach (var handle in _driver.WindowHandles)
                {
                    if (!beforeHandles.Contains(handle))
                    { found = handle; return true; }
                }
                return false;
            }, DelayPopupOpen, log, "OZ 뷰어 창 감지");

            if (found != null)
                log?.Invoke($"  │ [OZ] 새 창 감지됨 (전체창: {_driver.WindowHandles.Count}개)");
            else
                log?.Invoke($"  │ [OZ] 창 미감지. 현재창: {_driver.WindowHandles.Count}개 / 기존: {beforeHandles.Count}개");

            return found;
        }

        private string GetUniqueFilePath(string path)
        {
            // Returns the path unchanged when it is free; otherwise it tries name_1.pdf,
            // name_2.pdf and so on until one is free, always with a .pdf extension.
            if (!File.Exists(path)) return path;
            // A path with no directory part, such as a root, is rejected with an exception.
            string dir      = Path.GetDirectoryName(path)
                              ?? throw new ArgumentException($"유효하지 않은 파일 경로: {path}", nameof(path));
            string nameOnly = Path.GetFileNameWithoutExtension(path);
            int suffix      = 1;
            string newPath;
            do { newPath = Path.Combine(dir, $"{nameOnly}_{suffix++}.pdf"); }
            while (File.Exists(newPath));
            return newPath;
        }

        #endregion

        // =====================================================================
        #region 단일 테스트용 (테스트탭)

        public bool ClickSingoseoButton(Action<string>? log)
        {
            if (_driver == null) throw new InvalidOperationException("브라우저가 열려있지 않습니다.");
            log?.Invoke("  [신고서] 탐색 중...");
            // Used by the test tab against whatever popup is currently open, without the print
            // click or viewer handling of the batch path.
            return TryManualOpenReport(isNapbuseo: false, log);
        }

        public bool ClickNapbuseoButton(Action<string>? log)
        {
            if (_driver == null) throw new InvalidOperationException("브라우저가 열려있지 않습니다.");
            log?.Invoke("  [납부서] 탐색 중...");
            return TryManualOpenReport(isNapbuseo: true, log);
        }

        // 신고서/납부서 공통: openReport 팝업 → JS 직접 실행 → 텍스트 클릭 순으로 시도
        private bool TryManualOpenReport(bool isNapbuseo, Action<string>? log)
        {
            // Tries three ways in turn: click a matching navy openReport button, run openReport
            // directly, then click by exact text.
            string docName = isNapbuseo ? "[납부서]" : "[신고서]";

            // ① openReport 포함 a 태그를 팝업 tooltip에서 찾기
            try
            {
                var links = _driver.FindElements(By.CssSelector("a.button.small.navy[onclick*='openReport']"));
                foreach (var link in links)
                {
                    string oc = link.GetAttribute("onclick") ?? "";
                    // Only the single-quoted 'Y' forms are tested, and the first matching link is
                    // clicked even if it is hidden.
                    bool hasYFlag = oc.Contains(",'Y'") || oc.Contains(", 'Y'");
                    if (isNapbuseo == hasYFlag)
                    {
                        try { new Actions(_driver).MoveToElement(link).Click().Perform(); }
                        catch { Js("arguments[0].click();", link); }
                        log?.Invoke($"  {docName} 팝업 버튼 클릭 성공");
                        return true;
                    }
                }
            }
            catch (Exception) { }

            // ② JS로 openReport 직접 실행
            log?.Invoke($"  {docName} 팝업 미감지 → JS openReport() 직접 실행");
            string docType = isNapbuseo ? "납부서" : "신고서";
            if (TryDirectOpenReport(docType, log))
                return true;

            // ③ 마지막 수단: 텍스트 일치 클릭
            string text = isNapbuseo ? "납부서" : "신고서";
            return TryManualClickByText(text, log, docName);
        }

        // ── 분납 버튼: 전체 페이지 스캔 + iframe 순회 ─────────────────

        public bool ClickBunnapButton(Action<string>? log)
        {
            if (_driver == null) throw new InvalidOperationException("브라우저가 열려있지 않습니다.");
            log?.Invoke("  [분납] 분납 신고 버튼 탐색...");

            // The main document is searched first, then each top-level iframe.
            if (TryClickBunnapInContext(log)) return true;

            // iframe 순회
            try
            {
                var frames = _driver.FindElements(By.TagName("iframe"));
                for (int i = 0; i < frames.Count; i++)
                {
                    try
                    {
                        // Frames are entered by index in the top document; DefaultContent is
                        // restored after each one and on failure, so later searches run at the top
                        // level. Nested frames are not entered.
                        _driver.SwitchTo().Frame(i);
                        if (TryClickBunnapInContext(log))
                        {
                            _driver.SwitchTo().DefaultContent();
                            return true;
                        }
                        _driver.SwitchTo().DefaultContent();
                    }
                    catch { _driver.SwitchTo().DefaultContent(); }
                }
            }
            catch { }

            log?.Invoke("  [분납] 버튼 못 찾음 — [DOM 진단]으로 확인하세요");
            return false;
        }

        /// <summary>
        /// Attribute selectors run before text matches, and the first element found is clicked even
        /// if it is hidden.
        /// </summary>
        private bool TryClickBunnapInContext(Action<string>? log)
        {
            // ID/class/title/onclick에 '분납' 포함
            string[] idSelectors = new[]
            {
                "a[title*='분납']", "button[title*='분납']",
                "a[id*='Bunnap']",  "button[id*='Bunnap']",
                "a[id*='bunnap']",  "button[id*='bunnap']",
                "a[onclick*='분납']", "button[onclick*='분납']",
                "a[onclick*='Bunnap']", "a[onclick*='bunnap']",
                "input[value*='분납']"
            };
            foreach (var css in idSelectors)
                if (TryManualClickSelector(css, log, "[분납]")) return true;

            // 텍스트 일치
            string[] textTargets = new[] { "분납 신고", "분납신고", "분납", "분할납부 신고" };
            foreach (var t in textTargets)
                if (TryManualClickByText(t, log, "[분납]")) return true;

            return false;
        }

        // ── DOM 진단: 버튼/input/a 전체 덤프 (iframe 포함) ────────────────

        public void DumpClickableElements(Action<string>? log)
        {
            // Does nothing without a browser, so it can be called before StartBrowser without
            // throwing.
            if (_driver == null) return;

            // 메인 페이지 버튼 수집
            try
            {
                // Keeps elements with a non-zero width or a layout parent, and cuts class, text
                // and onclick to 30, 30 and 50 characters.
                string result = Js(@"
                    var items = [];
                    var els = document.querySelectorAll('button, a, input[type=""submit""], input[type=""button""]');
                    for (var i = 0; i < els.length; i++) {
                        var e = els[i];
                        if (e.offsetWidth > 0 || e.offsetParent !== null) {
                            items.push('[' + e.tagName + '] id=' + e.id +
                                ' cls=' + e.className.substring(0,30) +
                                ' text=' + (e.innerText||e.value||'').trim().substring(0,30) +
                                ' onclick=' + (e.getAttribute('onclick')||'').substring(0,50));
                        }
                    }
                    return items.join('\n');
                ") as string;
                log?.Invoke($"  [진단] 버튼 목록:\n{result}");
            }
            catch (Exception ex) { log?.Invoke($"  [진단] 오류: {ex.Message}"); }

            // iframe 내부도 버튼 수집
            try
            {
                var frames = _driver.FindElements(By.TagName("iframe"));
                log?.Invoke($"  [진단] iframe 수: {frames.Count}");
                for (int i = 0; i < frames.Count; i++)
                {
                    try
                    {
                        _driver.SwitchTo().Frame(i);
                        // Inside each iframe, every button and onclick anchor is listed with no
                        // visibility filter.
                        string iRes = Js(@"
                            var els = document.querySelectorAll('button, a[onclick]');
                            var out = [];
                            for(var i=0;i<els.length;i++) {
                                out.push('[iframe] ' + els[i].tagName +
                                    ' id=' + els[i].id +
                                    ' text=' + (els[i].innerText||'').trim().substring(0,30) +
                                    ' onclick=' + (els[i].getAttribute('onclick')||'').substring(0,50));
                            }
                            return out.join('\n');
                        ", i) as string;
                        if (!string.IsNullOrWhiteSpace(iRes))
                            log?.Invoke($"  [진단] iframe[{i}]:\n{iRes}");
                        _driver.SwitchTo().DefaultContent();
                    }
                    catch { _driver.SwitchTo().DefaultContent(); }
                }
            }
            catch { }
        }

        private bool TryManualClickSelector(string selector, Action<string>? log, string tag)
        {
            try
            {
                // FindElement takes the first match with no visibility check, and any failure,
                // including no match, returns false.
                var el = _driver.FindElement(By.CssSelector(selector));
                try { new Actions(_driver).MoveToElement(el).Click().Perform(); }
                catch { Js("arguments[0].click();", el); }
                log?.Invoke($"  {tag} 클릭: {selector}");
                return true;
            }
            catch { return false; }
        }

        private bool TryManualClickByText(string text, Action<string>? log, string tag)
        {
            try
            {
                // The text is placed inside the XPath as it is, so a text containing a single
                // quote makes the expression invalid, which the catch turns into false.
                var el = _driver.FindElement(By.XPath(
                    $"//button[normalize-space()='{text}'] | //a[normalize-space()='{text}'] | //input[@value='{text}']"));
                try { new Actions(_driver).MoveToElement(el).Click().Perform(); }
                catch { Js("arguments[0].click();", el); }
                log?.Invoke($"  {tag} 텍스트 클릭: {text}");
                return true;
            }
            catch { return false; }
        }

        #endregion

        // =====================================================================
        #region 양도소득분 자동화

        public void ProcessYangsodoTax(Action<string>? log, Action<int, int>? progress)
        {
            // Works on the page that is currently shown, so the search must already have been run.
            if (_driver == null) throw new InvalidOperationException("브라우저가 열려있지 않습니다.");

            // Clears any earlier stop request so a new run always starts.
            _stopRequested = false;
            // Local copies keep the callbacks stable even if Dispose clears the properties during
            // the run.
            Action<string>? invokeStatus = Invoke_Status;
            Action?         invokeError  = Invoke_Error;
            Action?         invokeTrial  = Invoke_TrialLimitReached;

            // A result of 0 means the total is unknown, and the run then ends only when rows or
            // pages run out.
            int totalCount = ExtractTotalCount(log);
            log?.Invoke($"[시작] 총 {totalCount}건 다운로드 시작");

            // Results from an earlier run are discarded.
            Session.Clear();
            int processed = 0;
            int pageNo    = 1;

            while (!_stopRequested)
            {
                // Blocks here while paused, before each page.
                _pauseGate.Wait();
                if (_stopRequested) break;

                // 현재 페이지 데이터 행 수집
                var rows = GetDataRows(log);
                // An empty page ends the run.
                if (rows.Count == 0)
                {
                    log?.Invoke($"  [페이지 {pageNo}] 데이터 행 없음 → 종료");
                    break;
                }

                log?.Invoke($"  [페이지 {pageNo}] {rows.Count}건 처리 시작");

                // 행 인덱스 기반 루프 (StaleElement 방지 — 매번 재수집 후 인덱스로 접근)
                for (int rowIdx = 0; rowIdx < rows.Count; rowIdx++)
                {
                    // Blocks here while paused, before each row.
                    _pauseGate.Wait();
                    if (_stopRequested) break;

                    // Checked before each row: with TrialLimit 5, the sixth check fires the
                    // callback and returns without the final summary log line.
                    if (TrialLimit > 0 && processed >= TrialLimit)
                    {
                        invokeTrial?.Invoke();
                        return;
                    }

                    // 이 페이지를 방문하는 동안 행 수가 줄었을 수 있으니 재검사
                    var freshRows = GetDataRows(log);
                    // Rows are collected again for every index because viewer windows and clicks
                    // can make earlier elements stale; fewer rows than the index ends this page.
                    if (rowIdx >= freshRows.Count)
                    {
                        log?.Invoke($"  [행 {rowIdx + 1}] 행 수 변경 감지 → 스킵");
                        break;
                    }

                    var   row  = freshRows[rowIdx];
                    string name = ExtractNameFromRow(row, log);

                    log?.Invoke($"  ┌── [{processed + 1}] {name} 처리 중...");
                    invokeStatus?.Invoke($"[{processed + 1}] {name} 처리 중...");

                    // Row numbers run on across pages, because processed is not reset per page.
                    var rowResult = Session.StartRow(processed + 1, name);

                    try
                    {
                        DownloadRowDocuments(row, name, log, rowResult);
                    }
                    catch (Exception ex)
                    {
                        log?.Invoke($"  [오류] {name}: {ex.Message}");
                        // The error is logged with the page and a 1-based row number, and the loop
                        // goes on to the next row.
                        ErrorLogger.Log("DownloadRowDocuments", pageNo, rowIdx + 1, name, ex);
                        invokeError?.Invoke();
                    }

                    // NoButton is checked first; otherwise the row is complete unless IsFailure
                    // reports a miss.
                    if (rowResult.NoButton)
                        invokeStatus?.Invoke($"[{processed + 1}] {name} 버튼 없음");
                    else if (!rowResult.IsFailure)
                        invokeStatus?.Invoke($"[{processed + 1}] {name} 완료");
                    else
                        invokeStatus?.Invoke($"[{processed + 1}] {name} 일부 실패: {rowResult.MissedSummary()}");

                    processed++;
                    progress?.Invoke(processed, totalCount);

                    // Stops once the known total is reached: with a total of 23, the run returns
                    // after the 23rd row even if the page shows more.
                    if (totalCount > 0 && processed >= totalCount)
                    {
                        log?.Invoke($"[완료] 전체 {totalCount}건 처리 완료");
                        return;
                    }
                }

                // 다음 페이지 이동 시도
                if (_stopRequested) break;
                // If no next page is found, or the page did not change, the loop ends.
                if (!GoToNextPage(pageNo, log))
                    break;

                pageNo++;
                // GoToNextPage has already waited DelayPageLoad after its click, so this is a
                // second wait of the same length.
                Thread.Sleep(DelayPageLoad);
            }

            log?.Invoke($"[종료] 총 {processed}건 처리됨");
        }

        /// <summary>
        /// Scans the page text for the first occurrence of each prefix in turn, reads digits and
        /// commas after it, and returns the first positive number; "총 1,234" gives 1234.
        /// </summary>
        private int ExtractTotalCount(Action<string>? log)
        {
            try
            {
                string bodyText = _driver.FindElement(By.TagName("body")).Text;
                string[] prefixes = { "검색결과 ", "총 ", "전체 " };
                foreach (var prefix in prefixes)
                {
                    int idx = bodyText.IndexOf(prefix);
                    if (idx < 0) continue;
                    int start = idx + prefix.Length;
                    int end = start;
                    while (end < bodyText.Length && (char.IsDigit(bodyText[end]) || bodyText[end] == ',')) end++;
                    // A prefix followed by no digits gives an empty string that fails to parse,
                    // and the next prefix is tried.
                    if (int.TryParse(bodyText.Substring(start, end - start).Replace(",", ""), out int n) && n > 0)
                    {
                        log?.Invoke($"  [총 건수] {n}건");
                        return n;
                    }
                }
            }
            catch (Exception ex) { log?.Invoke($"  [총 건수 추출 실패] {ex.Message}"); }
            return 0;
        }

        /// <summary>
        /// Selectors run from most to least specific, and the first one that yields any displayed
        /// row with at least three cells wins, which also drops header rows made of th cells.
        /// </summary>
        private List<IWebElement> GetDataRows(Action<string>? log)
        {
            // 시도 1: 표준 CSS 선택자 순서대로 시도
            string[] selectors = new[]
            {
                "#tblMain tbody tr",
                "table tbody tr",
                ".list_wrap tbody tr",
                "tbody tr"
            };

            try
            {
                foreach (var sel in selectors)
                {
                    var rows = _driver.FindElements(By.CssSelector(sel))
                        .Where(r => { try { return r.Displayed && r.FindElements(By.TagName("td")).Count >= 3; } catch { return false; } })
                        .ToList();

                    if (rows.Count > 0)
                    {
                        log?.Invoke($"  [행 감지] '{sel}' → {rows.Count}건");
                        return rows;
                    }
                }

                // 시도 2: 페이지 DOM 구조 진단 (처리 못 찾으면)
                log?.Invoke($"  [행 감지] 데이터 행을 찾지 못했습니다. DOM 구조 확인 필요:");
                // Called only when no selector matched, to log the page's table layout.
                LogDomStructure(log);
            }
            catch (Exception ex)
            {
                log?.Invoke($"  [행 수집 오류] {ex.Message}");
            }
            return new List<IWebElement>();
        }

        /// <summary>
        /// Cells 1 to 3 are tried first, then every cell from 0, skipping empty and "-" values; a
        /// row with cells "1", "", "-", "ABC" gives "ABC". If nothing is found, the fixed fallback
        /// text below is returned.
        /// </summary>
        private string ExtractNameFromRow(IWebElement row, Action<string>? log)
        {
            try
            {
                var tds = row.FindElements(By.TagName("td"));

                // 상호/성명 셀을 우선 탐색
                for (int i = 1; i < Math.Min(tds.Count, 4); i++)
                {
                    string text = tds[i].Text.Trim();
                    if (!string.IsNullOrEmpty(text) && text != "-")
                        return text;
                }

                // fallback: 첫 번째 비어있지 않은 셀
                for (int i = 0; i < tds.Count; i++)
                {
                    string text = tds[i].Text.Trim();
                    if (!string.IsNullOrEmpty(text) && text != "-")
                        return text;
                }
            }
            catch (Exception) { }
            return "이름없음";
        }

        /// <summary>
        /// The first row's text is saved before the click, and success means it changed afterwards.
        /// </summary>
        private bool GoToNextPage(int currentPage, Action<string>? log)
        {
            // 여러 가지 다음 페이지 패턴 시도
            try
            {
                // 현재 첫 번째 행 텍스트 저장 (페이지 이동 확인용)
                string beforeFirstRow = GetFirstRowText();

                // Searches run in order: a link showing the next page number, onclick paging calls
                // with that number, generic "next" links, then exact link text.
                int nextPage = currentPage + 1;

                // 1) 숫자 링크 직접 클릭
                IWebElement? nextBtn = null;

                // 숫자 링크 패턴들
                var numericXPaths = new[]
                {
                    $"//a[normalize-space(text())='{nextPage}']",
                    $"//span[normalize-space(text())='{nextPage}' and @onclick]",
                    $"//td[normalize-space(text())='{nextPage}' and @onclick]",
                    $"//li/a[normalize-space(text())='{nextPage}']",
                };

                foreach (var xp in numericXPaths)
                {
                    try
                    {
                        // The first displayed element for each XPath is taken, and the first XPath
                        // that finds one wins.
                        var el = _driver.FindElements(By.XPath(xp))
                            .FirstOrDefault(e => { try { return e.Displayed; } catch { return false; } });
                        if (el != null) { nextBtn = el; break; }
                    }
                    catch (Exception) { }
                }

                // 2) CSS onclick 파라미터 패턴 (goPage(N), fn_paging(N))
                if (nextBtn == null)
                {
                    var cssPatterns = new[]
                    {
                        $"a[onclick*='goPage({nextPage})']",
                        $"a[onclick*='fn_paging({nextPage})']",
                        $"a[onclick*='fnPage({nextPage})']",
                        $"a[onclick*='goList({nextPage})']",
                        "a[title='다음']", "a[title='다음 페이지']", "a[title='next']",
                        ".paging_next a", ".btn_next a", "a.next"
                    };

                    foreach (var css in cssPatterns)
                    {
                        try
                        {
                            var el = _driver.FindElement(By.CssSelector(css));
                            if (el.Displayed) { nextBtn = el; break; }
                        }
                        catch (Exception) { }
                    }
                }

                // 3) 텍스트 기반 (다음, Next, >)
                if (nextBtn == null)
                {
                    foreach (var text in new[] { "다음", "다음 페이지", "next", ">" })
                    {
                        try
                        {
                            // LinkText needs the link's whole visible text to match exactly.
                            var el = _driver.FindElement(By.LinkText(text));
                            if (el.Displayed) { nextBtn = el; break; }
                        }
                        catch (Exception) { }
                    }
                }

                // 4) 페이징 HTML 디버그 (버튼을 못 찾을 때만)
                if (nextBtn == null)
                {
                    try
                    {
                        // Logs the first paging container's HTML, cut to 500 characters, or else
                        // every numeric link up to 20 with its onclick.
                        string pagingHtml = Js(@"
                            var paging = document.querySelector(
                                '.paging, .pagination, [class*=""paging""], [class*=""page""]');
                            if (paging) return 'PAGING_HTML:' + paging.outerHTML.substring(0, 500);
                            var allA = document.querySelectorAll('a');
                            var nums = [];
                            for (var i = 0; i < allA.length; i++) {
                                var t = allA[i].textContent.trim();
                                if (/^\d+$/.test(t) && parseInt(t) <= 20)
                                    nums.push(t + '|oc=' + (allA[i].getAttribute('onclick') || '').substring(0,40));
                            }
                            return 'NUM_LINKS:' + nums.join('; ');
                        ") as string;
                        log?.Invoke($"  [페이지] 페이지 버튼 못 찾음. DOM: {pagingHtml}");
                    }
                    catch { }
                    log?.Invoke("  [페이지] 다음 페이지 버튼 없음 → 마지막 페이지");
                    return false;
                }

                new Actions(_driver).MoveToElement(nextBtn).Click().Perform();
                Thread.Sleep(DelayPageLoad);

                // 이동 성공 확인: 첫 번째 행이 바뀌었는지
                string afterFirstRow = GetFirstRowText();
                // An empty before-text skips the comparison, so the move then counts as a success.
                if (!string.IsNullOrEmpty(beforeFirstRow) && beforeFirstRow == afterFirstRow)
                {
                    log?.Invoke("  [페이지] 페이지 미변경 감지 → 마지막 페이지");
                    return false;
                }

                log?.Invoke($"  [페이지] → 페이지 {nextPage}");
                return true;
            }
            catch (Exception ex)
            {
                log?.Invoke($"  [페이지 이동 오류] {ex.Message}");
                return false;
            }
        }

        private string GetFirstRowText()
        {
            try
            {
                // Passing a null log keeps GetDataRows and its layout dump silent during page
                // checks.
                var rows = GetDataRows(null);
                if (rows.Count > 0) return rows[0].Text.Trim();
            }
            catch (Exception) { }
            return "";
        }

        private void LogDomStructure(Action<string>? log)
        {
            try
            {
                var tables = _driver.FindElements(By.TagName("table"));
                log?.Invoke($"  [DOM] table 수: {tables.Count}");
                // Only the first three tables are described, each with its id, class and row
                // count.
                foreach (var t in tables.Take(3))
                {
                    try
                    {
                        string cls = t.GetAttribute("class") ?? "";
                        string id  = t.GetAttribute("id") ?? "";
                        var trs = t.FindElements(By.TagName("tr"));
                        log?.Invoke($"    table id='{id}' class='{cls}' tr수={trs.Count}");
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        #endregion
    }
}
