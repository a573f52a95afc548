/*
 * Main window that drives a browser-automation bot through a fixed sequence: open the browser,
 * move to the report page, then run a bulk download on a background task. The form owns an
 * IWetaxBotService and an ILogService, injected or created in the constructor, and routes the
 * bot's callbacks back onto the UI thread with Invoke or BeginInvoke. The _isProcessing flag is
 * the shared guard: it is set when the download task starts, cleared only in that task's finally
 * block on the UI thread, and checked by most button handlers and by form closing. When a run
 * ends, a success/failure summary built from the bot's session results replaces the status list.
 */
namespace WetaxAutomation
{
    public partial class Form1 : Form
    {
        private readonly IWetaxBotService _bot;
        private readonly ILogService     _logger;

        /// <summary>
        /// Replaced when the options dialog returns OK, and the same reference is pushed to the bot
        /// so the form and the bot read the same settings.
        /// </summary>
        private AppSettings _settings;
        /// <summary>
        /// True from StartDownloadTask until its finally block runs on the UI thread; pause, abort
        /// and exit behave differently while it is set.
        /// </summary>
        private bool _isProcessing = false;
        /// <summary>
        /// Zero means no trial cap; a positive value appears in the caption and header and is
        /// handed to the bot.
        /// </summary>
        private readonly int _trialLimit;

        public Form1(string customerName = "", int trialLimit = 0,
                     IWetaxBotService? bot = null, ILogService? logger = null)
        {
            // Must run first, because every line below touches controls created here.
            InitializeComponent();
            lblVersion.Text = $"v{AppInfo.Version}";

            _settings   = AppSettings.Load();
            _trialLimit = trialLimit;

            // 기록 파일 관리
            ErrorLogger.RotateIfNeeded();
            ErrorLogger.CleanOldFiles(Application.StartupPath, "*_log.txt", 30);

            // The name is built from local time down to the second, so each launch normally writes
            // a new file; two launches in the same second would get the same name.
            string logFile = System.IO.Path.Combine(Application.StartupPath,
                                   $"{DateTime.Now:yyyyMMdd_HHmmss}_wetax_log.txt");

            // Injected services take precedence; when they are null, the default implementations
            // are built, with the bot using the settings just loaded.
            _logger = logger ?? new LogService(logFile);
            _bot    = bot    ?? new WetaxBot(_settings);

            // Callbacks are attached before the trial limit is set and before anything is logged,
            // so bot messages have a UI route from the start.
            WireUpBotCallbacks();

            _bot.TrialLimit = trialLimit;
            SetTitle(customerName, trialLimit);
            // The date panel shares its location (16,170) with the action row, so hiding it lets
            // the action buttons show in that spot.
            pnlStep2.Visible = false;

            _logger.Log($"[시작] WetaxAuto v{AppInfo.Version} — {_settings.ToLogString()}");
        }

        private void WireUpBotCallbacks()
        {
            // Invoke is synchronous, so the bot thread raising this callback waits until the UI
            // thread has logged the message.
            _bot.Invoke_UI = msg => Invoke(() =>
            {
                Log(msg);
            });

            // The message box runs inside Invoke, so the bot's calling thread stays blocked until
            // the user closes it.
            _bot.Invoke_TrialLimitReached = () => Invoke(() =>
            {
                MessageBox.Show(
                    $"체험판은 {_trialLimit}건까지만 지원합니다.\n\n" +
                    "구매 후 license.dat 파일을 프로그램과 같은 폴더에 넣어주세요.",
                    "체험판 제한", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });

            _bot.Invoke_Status = msg => Invoke(() => LogStatus(msg));
            _bot.Invoke_Error  = ()  => Invoke(() => NotifyErrorOccurred());
        }

        /// <summary>
        /// The caption and the header label are built separately; with a customer name N and
        /// trialLimit 5, the header ends with "  [N]  〔체험판 · 최대 5건〕", while the caption only gets
        /// the trial suffix.
        /// </summary>
        private void SetTitle(string customerName, int trialLimit)
        {
            Text = $"WetaxAuto v{AppInfo.Version}";
            if (trialLimit > 0) Text += $"  [체험판 · 최대 {trialLimit}건]";

            string name = "WetaxAuto  위택스 양도소득분 신고내역 자동 다운로드";
            if (!string.IsNullOrEmpty(customerName)) name += $"  [{customerName}]";
            if (trialLimit > 0)                      name += $"  〔체험판 · 최대 {trialLimit}건〕";
            lblTitle.Text = name;
        }

        /// <summary>
        /// btnStop is never touched here, and btnAbort is only switched off, so callers that need
        /// abort during a run must enable it after calling this with false.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            btnOpenBrowser.Enabled   = enabled;
            btnGoToPage.Enabled      = enabled;
            btnDownloadDocs.Enabled  = enabled;
            btnLogView.Enabled       = enabled;
            btnOptions.Enabled       = enabled;
            btnSendLog.Enabled       = enabled;
            btnDeleteLog.Enabled     = enabled;
            if (enabled) btnAbort.Enabled = false;
        }

        private void UpdateProgress(int current, int total)
        {
            // A zero or negative total clears the bar and label instead of dividing by zero.
            if (total <= 0) { progressBar.Value = 0; lblProgress.Text = ""; return; }
            // Example: current 3, total 8 gives 37.5, truncated to 37; a current larger than total
            // is clamped to 100 so Value never exceeds Maximum.
            int pct = Math.Min((int)(current / (double)total * 100), 100);
            progressBar.Maximum = 100;
            progressBar.Value   = pct;
            lblProgress.Text    = $"{current} / {total}";
        }

        private void ResetProgress()
        {
            progressBar.Value = 0;
            lblProgress.Text  = "";
        }

        // ── UI 이벤트 ─────────────────────────────────────────────────────────
        private void btnOpenBrowser_Click(object sender, EventArgs e)
        {
            // Ignored while a download is running, so the browser is not restarted under the bot.
            if (_isProcessing) return;
            try
            {
                // StartBrowser runs synchronously on the UI thread, and the finally block
                // re-enables the buttons whether it succeeds or throws.
                SetButtonsEnabled(false);
                Log("브라우저 시작 중...");
                _bot.StartBrowser();
                Log("완료. 위택스 로그인 후 [조회 이동]을 클릭하세요.");
            }
            catch (Exception ex)
            {
                Log($"오류: {ex.Message}");
                MessageBox.Show(ex.Message, "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SetButtonsEnabled(true);
            }
        }

        private void btnGoToPage_Click(object sender, EventArgs e)
        {
            if (_isProcessing) return;
            if (!_bot.IsBrowserOpen) { MessageBox.Show("먼저 [브라우저 열기]를 눌러 위택스에 로그인해주세요.", "알림"); return; }
            try
            {
                SetButtonsEnabled(false);
                Log("위택스 양도소득분 신고내역 페이지로 이동 중...");
                // Progress messages from navigation go straight to Log on the calling thread.
                _bot.GoToYangsodoPage(Log);
                Log("이동 완료. 날짜 범위를 직접 설정하고 조회 후 [일괄 다운로드]를 클릭하세요.");
            }
            catch (Exception ex) { Log($"이동 오류: {ex.Message}"); }
            finally { SetButtonsEnabled(true); }
        }

        private void btnDownloadDocs_Click(object sender, EventArgs e)
        {
            if (_isProcessing) { MessageBox.Show("이미 진행 중입니다.", "알림"); return; }
            if (!_bot.IsBrowserOpen) { MessageBox.Show("먼저 [브라우저 열기]를 눌러 로그인해주세요.", "알림"); return; }
            StartDownloadTask();
        }

        private void StartDownloadTask()
        {
            // The flag and button states are set before the task starts, so a second click cannot
            // start a parallel run.
            _isProcessing = true;
            SetButtonsEnabled(false);
            SetStopButton(paused: false, enabled: true);
            btnAbort.Enabled = true;
            ResetProgress();

            // Keeps the system and display awake for the run; the wrapper returns 0 and continues
            // where kernel32 is unavailable.
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);

            Log($"일괄 다운로드 시작 → {_settings.DownloadFolder}");
            lstStatus.Items.Clear();
            pnlStatus.Visible      = true;
            pnlFailSummary.Visible = false;

            // All work runs off the UI thread; every UI update from here is posted through
            // SafeInvoke.
            Task.Run(() =>
            {
                try
                {
                    _bot.ProcessYangsodoTax(
                        msg => SafeInvoke(() => Log(msg)),
                        (c, t) => SafeInvoke(() => UpdateProgress(c, t)));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation, as from a stop request, is logged as a normal stop rather than
                    // an error.
                    SafeInvoke(() => Log("작업이 중지되었습니다."));
                }
                catch (Exception ex)
                {
                    SafeInvoke(() => { Log($"작업 오류: {ex.Message}"); ErrorLogger.Log("ProcessYangsodoTax", ex: ex); });
                }
                finally
                {
                    // Restores power state with ES_CONTINUOUS alone, clears the flag, resets
                    // buttons, then shows results; because it is posted with BeginInvoke, it does
                    // not run if the form is already disposed or has no handle.
                    SafeInvoke(() =>
                    {
                        SetThreadExecutionState(ES_CONTINUOUS);
                        _isProcessing = false;
                        SetStopButton(paused: false, enabled: false);
                        btnAbort.Enabled = false;
                        SetButtonsEnabled(true);
                        ShowSessionResult();
                    });
                }
            });
        }

        // BeginInvoke: fire-and-forget 방식 — 백그라운드 스레드가 UI 스레드 완료를 기다리지 않음
        private void SafeInvoke(Action action)
        {
            // Skips posting once the form is disposed or before its handle exists; the catch
            // covers disposal happening between the check and the call.
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(action); }
            catch (ObjectDisposedException) { }
        }

        // 일시정지 / 재개 토글 버튼
        private void btnStop_Click(object sender, EventArgs e)
        {
            // Toggles on the bot's own IsPaused state, so the button text always follows the bot.
            if (!_isProcessing) return;

            if (_bot.IsPaused)
            {
                _bot.Resume();
                SetStopButton(paused: false, enabled: true);
                Log("재개합니다.");
            }
            else
            {
                _bot.Pause();
                SetStopButton(paused: true, enabled: true);
                Log("일시정지 — [재개] 버튼을 누르면 이어서 처리합니다.");
            }
        }

        private void SetStopButton(bool paused, bool enabled)
        {
            btnStop.Enabled   = enabled;
            btnStop.Text      = paused ? "재개" : "일시정지";
            btnStop.NormalColor = paused
                ? Form1Design.AccentOrange                     // 재개 = 주황
                : System.Drawing.Color.FromArgb(25, 118, 210); // 일시정지 = 파랑
            // Forces a repaint so the new color shows at once.
            btnStop.Invalidate();
        }

        private void btnAbort_Click(object sender, EventArgs e)
        {
            // The stop is cooperative: RequestStop only asks, and abort is disabled so it cannot
            // be requested twice; the run ends through the task's normal finally block.
            if (!_isProcessing) return;
            if (MessageBox.Show(
                    "현재 처리 중인 건이 완료된 후 작업이 중지됩니다.\n정지하시겠습니까?",
                    "작업 정지", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            _bot.RequestStop();
            btnAbort.Enabled = false;
            Log("정지 요청됨 — 현재 건 완료 후 중지됩니다.");
        }

        private void btnLogView_Click(object sender, EventArgs e)
        {
            using var viewer = new FormLogViewer(Application.StartupPath);
            viewer.ShowDialog(this);
        }

        private void btnOptions_Click(object sender, EventArgs e)
        {
            // Settings change only on OK; cancelling leaves both the form and the bot with the
            // previous object.
            using var dlg = new FormOptions(_settings);
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                _settings     = dlg.Settings;
                _bot.Settings = _settings;
                Log($"설정 저장됨 → {_settings.DownloadFolder}");
            }
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            if (_isProcessing &&
                MessageBox.Show("작업 진행 중입니다. 종료하시겠습니까?", "종료 확인",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            Application.Exit();
        }

        private void lnkContact_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Copies the contact address to the clipboard and shows it in the message box.
            Clipboard.SetText("support@helpdesk.example");
            MessageBox.Show(
                "문의 이메일 주소가 클립보드에 복사되었습니다.\n\nsupport@helpdesk.example\n\n이메일에 붙여넣기(Ctrl+V) 후 문의해 주세요.",
                "문의하기", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void lnkErrorLog_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            using var dlg = Form1Design.CreateErrorLogDialog(ErrorLogger.GetRecentLines());
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Called through the bot's error callback; once shown, the link stays visible and red.
        /// </summary>
        internal void NotifyErrorOccurred()
        {
            lnkErrorLog.LinkColor = Form1Design.ErrorRed;
            lnkErrorLog.Visible   = true;
        }

        /// <summary>
        /// async void handler: only this button is disabled during the await, and it is re-enabled
        /// after either outcome.
        /// </summary>
        private async void btnSendLog_Click(object sender, EventArgs e)
        {
            if (!System.IO.File.Exists(ErrorLogger.GetLogPath()))
            {
                MessageBox.Show("전송할 로그 파일이 없습니다.", "로그 전송",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var confirm = MessageBox.Show(
                "에러 로그를 개발자에게 전송합니다.\n\n" +
                "고객 이름은 마스킹(홍*동) 처리되어 전송됩니다.\n\n" +
                "전송하시겠습니까?",
                "로그 전송", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (confirm != DialogResult.Yes) return;

            btnSendLog.Enabled = false;
            Log("로그 전송 중...");

            // Non-blank, distinct names from the session results are passed along with the log;
            // the query is deferred until the send method enumerates it.
            var names = _bot.Session.Results
                .Select(r => r.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct();

            bool success = await ErrorLogger.SendLogsToTelegramAsync(AppInfo.Version, names);

            if (success)
            {
                Log("로그 전송 완료.");
                MessageBox.Show("전송이 완료되었습니다.\n개발자가 확인 후 답변드리겠습니다.",
                    "로그 전송 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                Log("로그 전송 실패 — 인터넷 연결을 확인하세요.");
                MessageBox.Show("전송에 실패했습니다.\n인터넷 연결을 확인하거나\n로그 파일을 직접 전달해주세요.",
                    "로그 전송 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            btnSendLog.Enabled = true;
        }

        private void btnDeleteLog_Click(object sender, EventArgs e)
        {
            var confirm = MessageBox.Show(
                "로그 파일을 모두 삭제하시겠습니까?\n삭제 후 복구할 수 없습니다.",
                "로그 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

            if (confirm != DialogResult.Yes) return;

            ErrorLogger.DeleteAllLogs();
            Log("로그 파일이 삭제되었습니다.");
            MessageBox.Show("로그 파일이 모두 삭제되었습니다.", "삭제 완료",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ── 세션 결과 표시 ────────────────────────────────────────────────────
        private void ShowSessionResult()
        {
            // With no results the status panel stays visible, so a run that touched no rows leaves
            // its messages on screen.
            var session = _bot.Session;
            lstFailed.Items.Clear();

            if (session.Results.Count == 0)
            {
                pnlFailSummary.Visible = false;
                return;
            }

            pnlStatus.Visible      = false;
            pnlFailSummary.Visible = true;

            int total   = session.Results.Count;
            int success = session.SuccessCount;
            int fail    = session.FailCount;
            int noBtn   = session.NoBtnCount;

            // Rows with no button alone give an orange title; any failure makes it red.
            if (fail == 0 && noBtn == 0)
            {
                lblFailTitle.Text      = $"전체 {total}건 모두 완료";
                lblFailTitle.ForeColor = Form1Design.SuccessGreen;
                lstFailed.Visible      = false;
            }
            else
            {
                string summary = $"총 {total}건 중  완료 {success}건  /  실패 {fail}건";
                if (noBtn > 0) summary += $"  /  버튼없음 {noBtn}건";
                lblFailTitle.Text      = summary;
                lblFailTitle.ForeColor = fail > 0 ? Form1Design.ErrorRed : Form1Design.AccentOrange;
                lstFailed.Visible      = true;

                // The "[실패]" and "[버튼없음]" prefixes are what lstFailed_DrawItem uses to choose each
                // row's color.
                foreach (var row in session.Failures)
                    lstFailed.Items.Add($"[실패]  {row.Name}  →  미완료: {row.MissedSummary()}");

                foreach (var row in session.NoBtnRows)
                    lstFailed.Items.Add($"[버튼없음]  {row.Name}");
            }

            Log($"[결과] 완료 {success}건 / 실패 {fail}건 / 버튼없음 {noBtn}건 / 전체 {total}건");
        }

        private void btnClearResult_Click(object sender, EventArgs e)
        {
            lstFailed.Items.Clear();
            pnlFailSummary.Visible = false;
        }

        private void lstFailed_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Owner-drawn lists can be asked to draw with index -1 when they are empty.
            if (e.Index < 0) return;
            string text = lstFailed.Items[e.Index]?.ToString() ?? "";
            bool isFail  = text.StartsWith("[실패]");
            bool isNoBtn = text.StartsWith("[버튼없음]");

            e.DrawBackground();
            var color = isFail  ? Form1Design.ErrorRed
                      : isNoBtn ? Form1Design.AccentOrange
                      : Form1Design.SuccessGreen;
            using var brush = new System.Drawing.SolidBrush(color);
            e.Graphics.DrawString(text,
                e.Font ?? lstFailed.Font,
                brush,
                e.Bounds.X + 2, e.Bounds.Y + 1);
            e.DrawFocusRectangle();
        }

        // ── 로그 출력 ─────────────────────────────────────────────────────────
        private void Log(string message) => _logger.Log(message);

        private void LogStatus(string message)
        {
            // Keeps at most 50 lines by dropping the oldest, then scrolls so the newest line is
            // visible.
            if (lstStatus.Items.Count >= 50)
                lstStatus.Items.RemoveAt(0);
            lstStatus.Items.Add(message);
            lstStatus.TopIndex = lstStatus.Items.Count - 1;
        }

        // ── 키 단축키 ─────────────────────────────────────────────────────────
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+Shift+K opens FormKeygen modally; returning true stops the key from being
            // processed further.
            if (keyData == (Keys.Control | Keys.Shift | Keys.K))
            {
                new FormKeygen().ShowDialog(this);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ── 폼 닫기 ───────────────────────────────────────────────────────────
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing during a run asks for confirmation; answering No cancels the close.
            if (_isProcessing)
            {
                var result = MessageBox.Show(
                    "다운로드 진행 중입니다. 종료하시겠습니까?", "종료 확인",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result == DialogResult.No) { e.Cancel = true; return; }

                _bot.RequestStop();
                // Waits at most 20 × 100 ms = 2 s; DoEvents lets the task's posted finally block
                // run and clear _isProcessing, which Sleep alone would block.
                for (int i = 0; i < 20 && _isProcessing; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(100);
                }
            }

            // Clears every callback so the bot keeps no delegates that point at this closing form.
            _bot.Invoke_UI                = null;
            _bot.Invoke_Status            = null;
            _bot.Invoke_Error             = null;
            _bot.Invoke_TrialLimitReached = null;

            // The base handler runs even if disposing the bot throws.
            try { _bot.Dispose(); }
            finally { base.OnFormClosing(e); }
        }
    }
}
