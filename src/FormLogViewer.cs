/*
 * A form that lists the log files in a folder, newest first, and shows the full text of the
 * selected one. LoadSessionList labels each file with its date and its last result line. When the
 * first item is selected, the selection handler loads that log straight away. The handler lists
 * and sorts the folder again and maps the list index to a file by position. That mapping holds
 * only while the folder contents match what LoadSessionList saw. A "no records" placeholder item
 * maps to no file, and the handler's count check ignores it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace WetaxAutomation
{
    // 로그 뷰어 폼
    public class FormLogViewer : Form
    {
        private readonly string _logFolder;

        public FormLogViewer(string logFolder)
        {
            // The controls must exist before LoadSessionList runs. _logFolder must also be set
            // first, because selecting index 0 fires the selection handler, which reads it.
            InitializeComponent();
            _logFolder = logFolder;
            LoadSessionList();
        }

        // ── 세션 목록 채우기 ──────────────────────────────────────────────
        private void LoadSessionList()
        {
            lstSessions.Items.Clear();

            if (!Directory.Exists(_logFolder))
            {
                lstSessions.Items.Add("기록 없음");
                return;
            }

            var files = Directory.GetFiles(_logFolder, "*_wetax_log.txt");
            // 날짜 내림차순 정렬 (파일명 yyyyMMdd_HHmmss_wetax_log.txt)
            var sorted = new List<string>(files);
            // The file names start with yyyyMMdd_HHmmss, so a descending string comparison puts
            // the latest timestamp first.
            sorted.Sort((a, b) => string.Compare(b, a));

            if (sorted.Count == 0)
            {
                lstSessions.Items.Add("기록 없음");
                return;
            }

            foreach (var f in sorted)
            {
                string label = BuildLabel(f);
                lstSessions.Items.Add(label);
            }

            // Setting the index raises SelectedIndexChanged, which loads the newest log without a
            // click. The placeholder paths return earlier, so no item is selected in those cases.
            if (lstSessions.Items.Count > 0)
                lstSessions.SelectedIndex = 0;
        }

        // 파일명에서 "MM-dd  결과" 레이블 생성
        private static string BuildLabel(string path)
        {
            // The first eight characters are parsed as yyyyMMdd and shown as "MM-dd". If they do
            // not parse, the whole file name is used instead.
            string name = Path.GetFileNameWithoutExtension(path); // 20260320_143021_wetax_log
            // "20260320_143021" → "03-20"
            string datePart = name.Length >= 8 ? name.Substring(0, 8) : name;
            string formatted;
            if (DateTime.TryParseExact(datePart, "yyyyMMdd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime dt))
                formatted = dt.ToString("MM-dd");
            else
                formatted = name;

            // 파일에서 요약 줄 추출 시도
            try
            {
                string summary = null;
                // The whole file is scanned and a later "[결과]" line overwrites an earlier one, so
                // the label shows the last result. The +4 skips the four characters of the marker:
                // a line "... [결과] 성공 12건" gives "성공 12건".
                foreach (string line in File.ReadLines(path))
                {
                    if (line.Contains("[결과]"))
                    {
                        int idx = line.IndexOf("[결과]");
                        summary = idx >= 0 ? line.Substring(idx + 4).Trim() : "";
                    }
                }
                if (summary != null)
                    return $"{formatted}  |  {summary}";
            }
            catch { }

            return formatted;
        }

        // ── 세션 선택 이벤트 ───────────────────────────────────────────────
        private void lstSessions_SelectedIndexChanged(object sender, EventArgs e)
        {
            int idx = lstSessions.SelectedIndex;
            if (idx < 0) { txtContent.Clear(); return; }

            if (!Directory.Exists(_logFolder)) return;

            // This repeats the listing and sorting from LoadSessionList, so index idx refers to
            // the same file as the list item.
            var files = Directory.GetFiles(_logFolder, "*_wetax_log.txt");
            var sorted = new List<string>(files);
            sorted.Sort((a, b) => string.Compare(b, a));

            // The folder can have fewer files than list items, for example when the placeholder is
            // clicked and no files exist.
            if (idx >= sorted.Count) return;

            string path = sorted[idx];
            try
            {
                string content = File.ReadAllText(path, System.Text.Encoding.UTF8);
                txtContent.Text = content;
                // 스크롤을 맨 아래로
                txtContent.SelectionStart = txtContent.TextLength;
                txtContent.ScrollToCaret();

                // 우측 타이틀 업데이트
                string name = Path.GetFileNameWithoutExtension(path);
                string datePart = name.Length >= 8 ? name.Substring(0, 8) : name;
                if (DateTime.TryParseExact(datePart, "yyyyMMdd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out DateTime dt))
                    lblContentTitle.Text = $"다운로드 로그 — {dt:yyyy-MM-dd}";
                else
                    lblContentTitle.Text = "다운로드 로그";
            }
            catch (Exception ex)
            {
                // The read error is shown in place of the content, and the title keeps its
                // previous text.
                txtContent.Text = "파일을 읽을 수 없습니다: " + ex.Message;
            }
        }

        // ── 폴더 열기 버튼 ────────────────────────────────────────────────
        private void btnOpenFolder_Click(object sender, EventArgs e)
        {
            if (Directory.Exists(_logFolder))
                System.Diagnostics.Process.Start("explorer.exe", _logFolder);
            else
                MessageBox.Show("로그 폴더가 없습니다.", "알림");
        }

        // ── 닫기 버튼 ─────────────────────────────────────────────────────
        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        // ── Dispose ───────────────────────────────────────────────────────
        protected override void Dispose(bool disposing)
        {
            // components is never assigned in InitializeComponent, so in practice only
            // base.Dispose releases the controls.
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        // ── 디자이너 코드 ──────────────────────────────────────────────────
        private System.ComponentModel.IContainer components = null;
        private SplitContainer splitMain;
        private Label lblListTitle, lblContentTitle;
        private ListBox lstSessions;
        private RichTextBox txtContent;
        private Panel pnlBottom;
        private Button btnOpenFolder, btnClose;

        /// <summary>
        /// Within each container, each Fill control is added before its docked neighbours. WinForms
        /// docks controls in reverse order of addition, so the Top labels and the Bottom panel take
        /// their space first, and the list, text box and split container fill what remains.
        /// </summary>
        private void InitializeComponent()
        {
            this.splitMain        = new SplitContainer();
            this.lblListTitle     = new Label();
            this.lstSessions      = new ListBox();
            this.lblContentTitle  = new Label();
            this.txtContent       = new RichTextBox();
            this.pnlBottom        = new Panel();
            this.btnOpenFolder    = new Button();
            this.btnClose         = new Button();

            ((ISupportInitialize)(this.splitMain)).BeginInit();
            this.splitMain.Panel1.SuspendLayout();
            this.splitMain.Panel2.SuspendLayout();
            this.splitMain.SuspendLayout();
            this.pnlBottom.SuspendLayout();
            this.SuspendLayout();

            // ── splitMain ──
            this.splitMain.Dock            = DockStyle.Fill;
            this.splitMain.FixedPanel      = FixedPanel.Panel1;
            this.splitMain.SplitterDistance = 300;

            // ── Panel1 (left) ──
            this.lblListTitle.Dock      = DockStyle.Top;
            this.lblListTitle.Font      = new Font("맑은 고딕", 10F, FontStyle.Bold);
            this.lblListTitle.ForeColor = Color.FromArgb(21, 101, 192);
            this.lblListTitle.Height    = 28;
            this.lblListTitle.Padding   = new Padding(6, 6, 0, 0);
            this.lblListTitle.Text      = "세션 목록";

            this.lstSessions.Dock       = DockStyle.Fill;
            this.lstSessions.BorderStyle = BorderStyle.None;
            this.lstSessions.Font       = new Font("맑은 고딕", 9.5F);
            this.lstSessions.SelectedIndexChanged += new EventHandler(this.lstSessions_SelectedIndexChanged);

            this.splitMain.Panel1.BackColor = Color.FromArgb(245, 247, 250);
            this.splitMain.Panel1.Controls.Add(this.lstSessions);
            this.splitMain.Panel1.Controls.Add(this.lblListTitle);

            // ── Panel2 (right) ──
            this.lblContentTitle.Dock      = DockStyle.Top;
            this.lblContentTitle.Font      = new Font("맑은 고딕", 10F, FontStyle.Bold);
            this.lblContentTitle.ForeColor = Color.FromArgb(21, 101, 192);
            this.lblContentTitle.Height    = 28;
            this.lblContentTitle.Padding   = new Padding(6, 6, 0, 0);
            this.lblContentTitle.Text      = "상세 내용";

            this.txtContent.Dock         = DockStyle.Fill;
            this.txtContent.BackColor    = Color.White;
            this.txtContent.BorderStyle  = BorderStyle.None;
            this.txtContent.Font         = new Font("맑은 고딕", 9F);
            this.txtContent.ReadOnly     = true;
            this.txtContent.ScrollBars   = RichTextBoxScrollBars.Both;
            this.txtContent.WordWrap     = false;

            this.splitMain.Panel2.Controls.Add(this.txtContent);
            this.splitMain.Panel2.Controls.Add(this.lblContentTitle);

            // ── pnlBottom ──
            this.pnlBottom.Dock      = DockStyle.Bottom;
            this.pnlBottom.Height    = 44;
            this.pnlBottom.BackColor = Color.FromArgb(245, 247, 250);

            this.btnOpenFolder.FlatStyle = FlatStyle.Flat;
            this.btnOpenFolder.FlatAppearance.BorderColor = Color.FromArgb(25, 118, 210);
            this.btnOpenFolder.Font      = new Font("맑은 고딕", 10F);
            this.btnOpenFolder.ForeColor = Color.FromArgb(25, 118, 210);
            this.btnOpenFolder.Location  = new Point(8, 8);
            this.btnOpenFolder.Size      = new Size(120, 28);
            this.btnOpenFolder.Text      = "폴더 열기";
            this.btnOpenFolder.Click    += new EventHandler(this.btnOpenFolder_Click);

            this.btnClose.FlatStyle = FlatStyle.Flat;
            this.btnClose.FlatAppearance.BorderColor = Color.FromArgb(120, 144, 156);
            this.btnClose.Font      = new Font("맑은 고딕", 10F);
            this.btnClose.ForeColor = Color.FromArgb(80, 80, 80);
            this.btnClose.Anchor    = AnchorStyles.Top | AnchorStyles.Right;
            this.btnClose.Location  = new Point(810, 8);
            this.btnClose.Size      = new Size(90, 28);
            this.btnClose.Text      = "닫기";
            this.btnClose.Click    += new EventHandler(this.btnClose_Click);

            this.pnlBottom.Controls.Add(this.btnOpenFolder);
            this.pnlBottom.Controls.Add(this.btnClose);

            // ── Form ──
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode       = AutoScaleMode.Font;
            this.BackColor           = Color.White;
            this.ClientSize          = new Size(910, 540);
            this.Controls.Add(this.splitMain);
            this.Controls.Add(this.pnlBottom);
            this.Font                = new Font("맑은 고딕", 10F);
            this.FormBorderStyle     = FormBorderStyle.Sizable;
            this.MinimumSize         = new Size(600, 380);
            this.StartPosition       = FormStartPosition.CenterParent;
            this.Text                = "다운로드 기록";

            ((ISupportInitialize)(this.splitMain)).EndInit();
            this.splitMain.Panel1.ResumeLayout(false);
            this.splitMain.Panel2.ResumeLayout(false);
            this.splitMain.ResumeLayout(false);
            this.pnlBottom.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
