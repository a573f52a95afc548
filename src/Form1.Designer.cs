using System.Runtime.InteropServices;

namespace WetaxAutomation
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetThreadExecutionState")]
        private static extern uint SetThreadExecutionStateNative(uint esFlags);

        // Mono(리눅스)에는 kernel32의 절전 방지가 없다 — 그때는 절전 방지 없이 진행
        private static uint SetThreadExecutionState(uint esFlags)
        {
            try { return SetThreadExecutionStateNative(esFlags); }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return 0; }
        }
        private const uint ES_CONTINUOUS       = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED  = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        private Panel pnlHeader;
        private Label lblTitle;
        private Label lblVersion;
        private Panel pnlStep1;
        private Label lblStep1;
        private Label lblStep1Desc;
        private RoundedButton btnOpenBrowser;
        private Panel pnlStep2;
        private Label lblStep2;
        private Label lblDateRange;
        private TextBox txtDateFrom;
        private Label lblDateSep;
        private TextBox txtDateTo;
        private Panel pnlActions;
        private RoundedButton btnGoToPage;
        private RoundedButton btnDownloadDocs;
        private RoundedButton btnStop;
        private RoundedButton btnAbort;
        private RoundedButton btnOptions;
        private RoundedButton btnExit;
        private RoundedButton btnLogView;
        private RoundedButton btnSendLog;
        private RoundedButton btnDeleteLog;
        private Panel pnlProgress;
        private ProgressBar progressBar;
        private Label lblProgress;
        private Panel pnlStatus;
        private Label lblStatusTitle;
        private ListBox lstStatus;
        private Panel pnlFailSummary;
        private Label lblFailTitle;
        private Button btnClearResult;
        private ListBox lstFailed;
        private LinkLabel lnkContact;
        private LinkLabel lnkErrorLog;
        private Label lblWarning;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            pnlHeader         = new Panel();
            lblVersion         = new Label();
            lblTitle          = new Label();
            pnlStep1          = new Panel();
            lblStep1          = new Label();
            lblStep1Desc      = new Label();
            btnOpenBrowser    = new RoundedButton();
            pnlStep2          = new Panel();
            lblStep2          = new Label();
            lblDateRange      = new Label();
            txtDateFrom       = new TextBox();
            lblDateSep        = new Label();
            txtDateTo         = new TextBox();
            pnlActions        = new Panel();
            btnGoToPage       = new RoundedButton();
            btnDownloadDocs   = new RoundedButton();
            btnStop           = new RoundedButton();
            btnAbort          = new RoundedButton();
            btnOptions        = new RoundedButton();
            btnExit           = new RoundedButton();
            btnLogView        = new RoundedButton();
            btnSendLog        = new RoundedButton();
            btnDeleteLog      = new RoundedButton();
            pnlProgress       = new Panel();
            progressBar       = new ProgressBar();
            lblProgress       = new Label();
            pnlStatus         = new Panel();
            lblStatusTitle    = new Label();
            lstStatus         = new ListBox();
            pnlFailSummary    = new Panel();
            lblFailTitle      = new Label();
            btnClearResult    = new Button();
            lstFailed         = new ListBox();
            lnkContact        = new LinkLabel();
            lnkErrorLog       = new LinkLabel();
            lblWarning        = new Label();

            pnlHeader.SuspendLayout();
            pnlStep1.SuspendLayout();
            pnlStep2.SuspendLayout();
            pnlActions.SuspendLayout();
            pnlProgress.SuspendLayout();
            pnlStatus.SuspendLayout();
            pnlFailSummary.SuspendLayout();
            SuspendLayout();

            // ── 헤더 Panel ────────────────────────────────────────────────────
            pnlHeader.BackColor = Color.FromArgb(28, 40, 75);
            pnlHeader.Controls.Add(lblVersion);
            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Location = new Point(0, 0);
            pnlHeader.Size = new Size(680, 58);

            lblTitle.Font = new Font("맑은 고딕", 13F, FontStyle.Bold);
            lblTitle.ForeColor = Color.White;
            lblTitle.Location = new Point(16, 0);
            lblTitle.Size = new Size(560, 48);
            lblTitle.Text = "WetaxAuto  위택스 양도소득분 신고내역 자동 다운로드";
            lblTitle.TextAlign = ContentAlignment.MiddleLeft;

            lblVersion.AutoSize = true;
            lblVersion.Font = new Font("맑은 고딕", 9F);
            lblVersion.ForeColor = Color.FromArgb(160, 180, 210);
            lblVersion.Location = new Point(628, 38);
            lblVersion.Text = "v1.0";

            // ── STEP 1 Panel ──────────────────────────────────────────────────
            pnlStep1.BackColor = Color.White;
            pnlStep1.BorderStyle = BorderStyle.FixedSingle;
            pnlStep1.Controls.Add(lblStep1);
            pnlStep1.Controls.Add(lblStep1Desc);
            pnlStep1.Controls.Add(btnOpenBrowser);
            pnlStep1.Location = new Point(16, 66);
            pnlStep1.Size = new Size(648, 96);

            lblStep1.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            lblStep1.ForeColor = Color.FromArgb(40, 40, 40);
            lblStep1.Location = new Point(12, 6);
            lblStep1.Size = new Size(200, 22);
            lblStep1.Text = "STEP 1  브라우저 준비";

            lblStep1Desc.Font = new Font("맑은 고딕", 9F);
            lblStep1Desc.ForeColor = Color.FromArgb(120, 120, 120);
            lblStep1Desc.Location = new Point(12, 32);
            lblStep1Desc.Size = new Size(468, 40);
            lblStep1Desc.Text = "브라우저 열기 → 위택스(wetax.go.kr) 로그인 → [이동] 클릭 시 양도소득분 신고내역 페이지로 자동 이동합니다.";

            btnOpenBrowser.BackColor = Color.Transparent;
            btnOpenBrowser.ButtonFont = new Font("맑은 고딕", 11F, FontStyle.Bold);
            btnOpenBrowser.CornerRadius = 10;
            btnOpenBrowser.FlatStyle = FlatStyle.Flat;
            btnOpenBrowser.ForeColor = Color.White;
            btnOpenBrowser.HoverColor = Color.FromArgb(21, 101, 192);
            btnOpenBrowser.Location = new Point(492, 22);
            btnOpenBrowser.NormalColor = Color.FromArgb(25, 118, 210);
            btnOpenBrowser.PressColor = Color.FromArgb(13, 71, 161);
            btnOpenBrowser.Size = new Size(148, 48);
            btnOpenBrowser.Text = "브라우저 열기";
            btnOpenBrowser.UseVisualStyleBackColor = false;
            btnOpenBrowser.Click += btnOpenBrowser_Click;

            // ── STEP 2 Panel ──────────────────────────────────────────────────
            pnlStep2.BackColor = Color.White;
            pnlStep2.BorderStyle = BorderStyle.FixedSingle;
            pnlStep2.Controls.Add(lblStep2);
            pnlStep2.Controls.Add(lblDateRange);
            pnlStep2.Controls.Add(txtDateFrom);
            pnlStep2.Controls.Add(lblDateSep);
            pnlStep2.Controls.Add(txtDateTo);
            pnlStep2.Location = new Point(16, 170);
            pnlStep2.Size = new Size(648, 52);

            lblStep2.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            lblStep2.ForeColor = Color.FromArgb(40, 40, 40);
            lblStep2.Location = new Point(12, 14);
            lblStep2.Size = new Size(124, 22);
            lblStep2.Text = "STEP 2  조회기간";

            lblDateRange.Font = new Font("맑은 고딕", 10F);
            lblDateRange.ForeColor = Color.FromArgb(60, 60, 60);
            lblDateRange.Location = new Point(142, 14);
            lblDateRange.Size = new Size(54, 22);
            lblDateRange.Text = "신고일자";
            lblDateRange.TextAlign = ContentAlignment.MiddleLeft;

            txtDateFrom.Font = new Font("맑은 고딕", 11F);
            txtDateFrom.Location = new Point(202, 12);
            txtDateFrom.MaxLength = 8;
            txtDateFrom.PlaceholderText = "YYYYMMDD";
            txtDateFrom.Size = new Size(110, 27);

            lblDateSep.AutoSize = true;
            lblDateSep.Font = new Font("맑은 고딕", 10F);
            lblDateSep.Location = new Point(318, 16);
            lblDateSep.Text = "~";

            txtDateTo.Font = new Font("맑은 고딕", 11F);
            txtDateTo.Location = new Point(338, 12);
            txtDateTo.MaxLength = 8;
            txtDateTo.PlaceholderText = "YYYYMMDD";
            txtDateTo.Size = new Size(110, 27);

            // ── 버튼 행 Panel ─────────────────────────────────────────────────
            pnlActions.BackColor = Color.White;
            pnlActions.Controls.Add(btnGoToPage);
            pnlActions.Controls.Add(btnDownloadDocs);
            pnlActions.Controls.Add(btnStop);
            pnlActions.Controls.Add(btnAbort);
            pnlActions.Controls.Add(btnOptions);
            pnlActions.Controls.Add(btnExit);
            pnlActions.Controls.Add(btnLogView);
            pnlActions.Controls.Add(btnSendLog);
            pnlActions.Controls.Add(btnDeleteLog);
            pnlActions.Location = new Point(16, 170);
            pnlActions.Size = new Size(648, 104);

            btnGoToPage.BackColor = Color.Transparent;
            btnGoToPage.ButtonFont = new Font("맑은 고딕", 11F, FontStyle.Bold);
            btnGoToPage.CornerRadius = 10;
            btnGoToPage.FlatStyle = FlatStyle.Flat;
            btnGoToPage.ForeColor = Color.White;
            btnGoToPage.HoverColor = Color.FromArgb(21, 101, 192);
            btnGoToPage.Location = new Point(0, 4);
            btnGoToPage.NormalColor = Color.FromArgb(25, 118, 210);
            btnGoToPage.PressColor = Color.FromArgb(13, 71, 161);
            btnGoToPage.Size = new Size(96, 44);
            btnGoToPage.Text = "이동";
            btnGoToPage.UseVisualStyleBackColor = false;
            btnGoToPage.Click += btnGoToPage_Click;

            btnDownloadDocs.BackColor = Color.Transparent;
            btnDownloadDocs.ButtonFont = new Font("맑은 고딕", 11F, FontStyle.Bold);
            btnDownloadDocs.CornerRadius = 10;
            btnDownloadDocs.FlatStyle = FlatStyle.Flat;
            btnDownloadDocs.ForeColor = Color.White;
            btnDownloadDocs.HoverColor = Color.FromArgb(21, 101, 192);
            btnDownloadDocs.Location = new Point(100, 4);
            btnDownloadDocs.NormalColor = Color.FromArgb(25, 118, 210);
            btnDownloadDocs.PressColor = Color.FromArgb(13, 71, 161);
            btnDownloadDocs.Size = new Size(136, 44);
            btnDownloadDocs.Text = "일괄 다운로드";
            btnDownloadDocs.UseVisualStyleBackColor = false;
            btnDownloadDocs.Click += btnDownloadDocs_Click;

            btnStop.BackColor = Color.Transparent;
            btnStop.ButtonFont = new Font("맑은 고딕", 11F, FontStyle.Bold);
            btnStop.CornerRadius = 10;
            btnStop.Enabled = false;
            btnStop.FlatStyle = FlatStyle.Flat;
            btnStop.ForeColor = Color.White;
            btnStop.HoverColor = Color.FromArgb(21, 101, 192);
            btnStop.Location = new Point(240, 4);
            btnStop.NormalColor = Color.FromArgb(25, 118, 210);
            btnStop.PressColor = Color.FromArgb(13, 71, 161);
            btnStop.Size = new Size(108, 44);
            btnStop.Text = "일시정지";
            btnStop.UseVisualStyleBackColor = false;
            btnStop.Click += btnStop_Click;

            btnAbort.BackColor = Color.Transparent;
            btnAbort.ButtonFont = new Font("맑은 고딕", 11F, FontStyle.Bold);
            btnAbort.CornerRadius = 10;
            btnAbort.Enabled = false;
            btnAbort.FlatStyle = FlatStyle.Flat;
            btnAbort.ForeColor = Color.White;
            btnAbort.HoverColor = Color.FromArgb(21, 101, 192);
            btnAbort.Location = new Point(352, 4);
            btnAbort.NormalColor = Color.FromArgb(25, 118, 210);
            btnAbort.PressColor = Color.FromArgb(13, 71, 161);
            btnAbort.Size = new Size(96, 44);
            btnAbort.Text = "정지";
            btnAbort.UseVisualStyleBackColor = false;
            btnAbort.Click += btnAbort_Click;

            btnOptions.BackColor = Color.Transparent;
            btnOptions.ButtonFont = new Font("맑은 고딕", 11F, FontStyle.Bold);
            btnOptions.CornerRadius = 10;
            btnOptions.FlatStyle = FlatStyle.Flat;
            btnOptions.ForeColor = Color.White;
            btnOptions.HoverColor = Color.FromArgb(21, 101, 192);
            btnOptions.Location = new Point(452, 4);
            btnOptions.NormalColor = Color.FromArgb(25, 118, 210);
            btnOptions.PressColor = Color.FromArgb(13, 71, 161);
            btnOptions.Size = new Size(96, 44);
            btnOptions.Text = "옵션";
            btnOptions.UseVisualStyleBackColor = false;
            btnOptions.Click += btnOptions_Click;

            btnExit.BackColor = Color.Transparent;
            btnExit.ButtonFont = new Font("맑은 고딕", 11F, FontStyle.Bold);
            btnExit.CornerRadius = 10;
            btnExit.FlatStyle = FlatStyle.Flat;
            btnExit.ForeColor = Color.White;
            btnExit.HoverColor = Color.FromArgb(21, 101, 192);
            btnExit.Location = new Point(552, 4);
            btnExit.NormalColor = Color.FromArgb(25, 118, 210);
            btnExit.PressColor = Color.FromArgb(13, 71, 161);
            btnExit.Size = new Size(96, 44);
            btnExit.Text = "종료";
            btnExit.UseVisualStyleBackColor = false;
            btnExit.Click += btnExit_Click;

            btnLogView.BackColor = Color.Transparent;
            btnLogView.ButtonFont = new Font("맑은 고딕", 10F, FontStyle.Bold);
            btnLogView.CornerRadius = 8;
            btnLogView.FlatStyle = FlatStyle.Flat;
            btnLogView.ForeColor = Color.White;
            btnLogView.HoverColor = Color.FromArgb(69, 90, 100);
            btnLogView.Location = new Point(0, 54);
            btnLogView.NormalColor = Color.FromArgb(84, 110, 122);
            btnLogView.PressColor = Color.FromArgb(55, 71, 79);
            btnLogView.Size = new Size(128, 44);
            btnLogView.Text = "기록보기 ☰";
            btnLogView.UseVisualStyleBackColor = false;
            btnLogView.Click += btnLogView_Click;

            btnSendLog.BackColor = Color.Transparent;
            btnSendLog.ButtonFont = new Font("맑은 고딕", 10F, FontStyle.Bold);
            btnSendLog.CornerRadius = 8;
            btnSendLog.FlatStyle = FlatStyle.Flat;
            btnSendLog.ForeColor = Color.White;
            btnSendLog.HoverColor = Color.FromArgb(191, 54, 12);
            btnSendLog.Location = new Point(132, 54);
            btnSendLog.NormalColor = Color.FromArgb(230, 81, 0);
            btnSendLog.PressColor = Color.FromArgb(130, 30, 0);
            btnSendLog.Size = new Size(128, 44);
            btnSendLog.Text = "로그 전송";
            btnSendLog.UseVisualStyleBackColor = false;
            btnSendLog.Click += btnSendLog_Click;

            btnDeleteLog.BackColor = Color.Transparent;
            btnDeleteLog.ButtonFont = new Font("맑은 고딕", 10F, FontStyle.Bold);
            btnDeleteLog.CornerRadius = 8;
            btnDeleteLog.FlatStyle = FlatStyle.Flat;
            btnDeleteLog.ForeColor = Color.White;
            btnDeleteLog.HoverColor = Color.FromArgb(75, 75, 75);
            btnDeleteLog.Location = new Point(264, 54);
            btnDeleteLog.NormalColor = Color.FromArgb(100, 100, 100);
            btnDeleteLog.PressColor = Color.FromArgb(50, 50, 50);
            btnDeleteLog.Size = new Size(116, 44);
            btnDeleteLog.Text = "로그 삭제";
            btnDeleteLog.UseVisualStyleBackColor = false;
            btnDeleteLog.Click += btnDeleteLog_Click;

            // ── 진행바 Panel ──────────────────────────────────────────────────
            pnlProgress.BackColor = Color.White;
            pnlProgress.Controls.Add(progressBar);
            pnlProgress.Controls.Add(lblProgress);
            pnlProgress.Location = new Point(16, 282);
            pnlProgress.Size = new Size(648, 24);

            progressBar.Location = new Point(0, 3);
            progressBar.Size = new Size(538, 18);
            progressBar.Style = ProgressBarStyle.Continuous;

            lblProgress.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            lblProgress.ForeColor = Color.FromArgb(21, 101, 192);
            lblProgress.Location = new Point(546, 1);
            lblProgress.Size = new Size(102, 22);
            lblProgress.TextAlign = ContentAlignment.MiddleRight;

            // ── 상태 표시 Panel ───────────────────────────────────────────────
            pnlStatus.BackColor = Color.White;
            pnlStatus.BorderStyle = BorderStyle.FixedSingle;
            pnlStatus.Controls.Add(lblStatusTitle);
            pnlStatus.Controls.Add(lstStatus);
            pnlStatus.Location = new Point(16, 314);
            pnlStatus.Size = new Size(648, 148);

            lblStatusTitle.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            lblStatusTitle.ForeColor = Color.FromArgb(21, 101, 192);
            lblStatusTitle.Location = new Point(10, 6);
            lblStatusTitle.Size = new Size(626, 20);
            lblStatusTitle.Text = "진행 상황";

            lstStatus.BorderStyle = BorderStyle.None;
            lstStatus.Font = new Font("맑은 고딕", 10F);
            lstStatus.ItemHeight = 17;
            lstStatus.Location = new Point(10, 30);
            lstStatus.SelectionMode = SelectionMode.None;
            lstStatus.Size = new Size(626, 102);

            // ── 실패/결과 Panel ───────────────────────────────────────────────
            pnlFailSummary.BackColor = Color.White;
            pnlFailSummary.BorderStyle = BorderStyle.FixedSingle;
            pnlFailSummary.Controls.Add(lblFailTitle);
            pnlFailSummary.Controls.Add(btnClearResult);
            pnlFailSummary.Controls.Add(lstFailed);
            pnlFailSummary.Location = new Point(16, 314);
            pnlFailSummary.Size = new Size(648, 148);
            pnlFailSummary.Visible = false;

            lblFailTitle.Font = new Font("맑은 고딕", 11F, FontStyle.Bold);
            lblFailTitle.Location = new Point(10, 8);
            lblFailTitle.Size = new Size(500, 24);

            btnClearResult.BackColor = Color.FromArgb(120, 120, 120);
            btnClearResult.FlatAppearance.BorderSize = 0;
            btnClearResult.FlatStyle = FlatStyle.Flat;
            btnClearResult.Font = new Font("맑은 고딕", 9F);
            btnClearResult.ForeColor = Color.White;
            btnClearResult.Location = new Point(540, 6);
            btnClearResult.Size = new Size(96, 26);
            btnClearResult.Text = "지우기";
            btnClearResult.UseVisualStyleBackColor = false;
            btnClearResult.Click += btnClearResult_Click;

            lstFailed.BorderStyle = BorderStyle.None;
            lstFailed.DrawMode = DrawMode.OwnerDrawFixed;
            lstFailed.Font = new Font("맑은 고딕", 10F);
            lstFailed.ItemHeight = 17;
            lstFailed.Location = new Point(10, 38);
            lstFailed.Size = new Size(626, 102);
            lstFailed.DrawItem += lstFailed_DrawItem;

            // ── 하단 링크 + 경고 ──────────────────────────────────────────────
            lnkContact.AutoSize = true;
            lnkContact.Font = new Font("맑은 고딕", 8.5F);
            lnkContact.LinkColor = Color.FromArgb(25, 118, 210);
            lnkContact.Location = new Point(16, 468);
            lnkContact.Text = "문의하기";
            lnkContact.LinkClicked += lnkContact_LinkClicked;

            lnkErrorLog.AutoSize = true;
            lnkErrorLog.Font = new Font("맑은 고딕", 8.5F);
            lnkErrorLog.LinkColor = Color.FromArgb(150, 150, 150);
            lnkErrorLog.Location = new Point(624, 468);
            lnkErrorLog.Text = "오류 로그";
            lnkErrorLog.Visible = false;
            lnkErrorLog.LinkClicked += lnkErrorLog_LinkClicked;

            lblWarning.AutoSize = false;
            lblWarning.Font = new Font("맑은 고딕", 8F);
            lblWarning.ForeColor = Color.FromArgb(160, 80, 0);
            lblWarning.Location = new Point(16, 486);
            lblWarning.Size = new Size(648, 16);
            lblWarning.Text = "[주의] 본 프로그램은 위택스 양도소득분 전용입니다. 다른 메뉴 선택 시 정상 동작하지 않을 수 있습니다.";
            lblWarning.TextAlign = ContentAlignment.MiddleLeft;

            // ── Form ──────────────────────────────────────────────────────────
            AutoScaleDimensions = new SizeF(7F, 17F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            ClientSize = new Size(680, 508);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimumSize = new Size(680, 480);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "WetaxAuto";
            Font = new Font("맑은 고딕", 10F);

            Controls.Add(pnlHeader);
            Controls.Add(pnlStep1);
            Controls.Add(pnlStep2);
            Controls.Add(pnlActions);
            Controls.Add(pnlProgress);
            Controls.Add(pnlStatus);
            Controls.Add(pnlFailSummary);
            Controls.Add(lnkContact);
            Controls.Add(lnkErrorLog);
            Controls.Add(lblWarning);

            pnlHeader.ResumeLayout(false);
            pnlHeader.PerformLayout();
            pnlStep1.ResumeLayout(false);
            pnlStep2.ResumeLayout(false);
            pnlStep2.PerformLayout();
            pnlActions.ResumeLayout(false);
            pnlProgress.ResumeLayout(false);
            pnlStatus.ResumeLayout(false);
            pnlFailSummary.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
