/*
 * Lets the user edit the save root folder, two file-name suffixes and five automation delays held
 * in AppSettings. The constructor builds the controls, then LoadToUI copies the settings into
 * them, turning millisecond integers into seconds. Edits refresh a live preview of the target
 * folder and sample PDF names. Save validates the inputs, writes them back into Settings in
 * milliseconds, calls Settings.Save and closes with DialogResult.OK; Cancel closes without writing
 * anything.
 */
using System.IO;
using WetaxAutomation.Helpers;

namespace WetaxAutomation;

public class FormOptions : Form
{
    /// <summary>
    /// The caller reads the edited values from here after the dialog returns OK.
    /// </summary>
    public AppSettings Settings { get; private set; }

    public FormOptions(AppSettings current)
    {
        // The controls must exist before LoadToUI writes into them.
        InitializeComponent();
        Settings = current;
        LoadToUI();
    }

    private void LoadToUI()
    {
        txtSaveBaseFolder.Text = Settings.SaveBaseFolder;
        txtSuffix1.Text = Settings.FileNameSuffixes["신고서"];
        txtSuffix2.Text = Settings.FileNameSuffixes["납부서"];
        // Milliseconds are shown as seconds, so 2500 appears as 2.5. Each value must lie within
        // its control's range (0–30 s, 0–60 s for after-save, 0–10 s for short), because
        // NumericUpDown.Value throws outside that range.
        numDelayPageLoad.Value = Settings.DelayPageLoad / 1000m;
        numDelayPopupOpen.Value = Settings.DelayPopupOpen / 1000m;
        numDelayPopupRender.Value = Settings.DelayPopupRender / 1000m;
        numDelayAfterSave.Value = Settings.DelayAfterSave / 1000m;
        numDelayShort.Value = Settings.DelayShort / 1000m;

        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // Path.Combine puts "Wetax" under the trimmed base folder, so "C:\Docs" previews as
        // "C:\Docs\Wetax\고객명\". An empty base gives just "Wetax".
        var wetaxRoot = Path.Combine(txtSaveBaseFolder.Text.Trim(), "Wetax");
        lblFolderPreview.Text = $"저장 경로: {wetaxRoot}\\고객명\\";
        var s1 = txtSuffix1.Text.Trim();
        var s2 = txtSuffix2.Text.Trim();
        // The preview is the sample name followed by the trimmed suffix and ".pdf".
        lblFilePreview1.Text = $"예: 홍길동{s1}.pdf";
        lblFilePreview2.Text = $"예: 홍길동{s2}.pdf";
    }

    private void btnBrowseSaveFolder_Click(object sender, EventArgs e)
    {
        // The dialog opens at the current text, and the chosen path replaces that text only on OK.
        using var dlg = new FolderBrowserDialog
        {
            SelectedPath = txtSaveBaseFolder.Text,
            Description = "PDF를 저장할 루트 폴더를 선택하세요 (세무법인명\\Wetax 하위에 저장됩니다)"
        };
        if (dlg.ShowDialog() == DialogResult.OK)
        {
            txtSaveBaseFolder.Text = dlg.SelectedPath;
            UpdatePreview();
        }
    }

    /// <summary>
    /// Any edit to the folder or to either suffix redraws the preview.
    /// </summary>
    private void txtSaveBaseFolder_TextChanged(object sender, EventArgs e) => UpdatePreview();
    private void txtSuffix1_TextChanged(object sender, EventArgs e) => UpdatePreview();
    private void txtSuffix2_TextChanged(object sender, EventArgs e) => UpdatePreview();

    /// <summary>
    /// This changes only the controls. Settings is untouched until Save stores these values as
    /// 2000, 3000, 2500, 5000 and 500 ms.
    /// </summary>
    private void btnResetDelay_Click(object sender, EventArgs e)
    {
        numDelayPageLoad.Value = 2.0m;
        numDelayPopupOpen.Value = 3.0m;
        numDelayPopupRender.Value = 2.5m;
        numDelayAfterSave.Value = 5.0m;
        numDelayShort.Value = 0.5m;
    }

    private async void btnCheckVersion_Click(object sender, EventArgs e)
    {
        // The button is disabled while the check is awaited, so repeated clicks cannot start
        // overlapping checks. The finally block restores it even if the check throws.
        btnCheckVersion.Enabled = false;
        btnCheckVersion.Text = "확인 중...";
        try
        {
            var msg = await VersionChecker.ManualCheckAsync();
            MessageBox.Show(msg, "버전 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            btnCheckVersion.Enabled = true;
            btnCheckVersion.Text = "최신 버전 확인";
        }
    }

    private void btnSave_Click(object sender, EventArgs e)
    {
        // Blank or whitespace-only inputs are rejected before anything is written, so a failed
        // check leaves Settings unchanged.
        if (string.IsNullOrWhiteSpace(txtSaveBaseFolder.Text))
        {
            MessageBox.Show("저장 폴더는 필수입니다.", "입력 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(txtSuffix1.Text) || string.IsNullOrWhiteSpace(txtSuffix2.Text))
        {
            MessageBox.Show("파일명 접미사는 비워둘 수 없습니다.", "입력 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Settings.SaveBaseFolder = txtSaveBaseFolder.Text.Trim();
        Settings.FileNameSuffixes["신고서"] = txtSuffix1.Text.Trim();
        Settings.FileNameSuffixes["납부서"] = txtSuffix2.Text.Trim();
        // Seconds are turned back into milliseconds. The cast truncates, so 2.5 gives 2500.
        Settings.DelayPageLoad = (int)(numDelayPageLoad.Value * 1000);
        Settings.DelayPopupOpen = (int)(numDelayPopupOpen.Value * 1000);
        Settings.DelayPopupRender = (int)(numDelayPopupRender.Value * 1000);
        Settings.DelayAfterSave = (int)(numDelayAfterSave.Value * 1000);
        Settings.DelayShort = (int)(numDelayShort.Value * 1000);
        // Settings is persisted before DialogResult is set, so the caller sees OK only after Save
        // returns.
        Settings.Save();

        DialogResult = DialogResult.OK;
        Close();
    }

    private void btnCancel_Click(object sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    // ── 디자인 코드 ───────────────────────────────────────────────────────────
    private void InitializeComponent()
    {
        grpFolders = new GroupBox();
        lblSaveBaseFolder = new Label(); txtSaveBaseFolder = new TextBox();
        btnBrowseSaveFolder = new Button(); lblFolderPreview = new Label();
        grpFileNames = new GroupBox(); lblName1 = new Label(); txtSuffix1 = new TextBox(); lblFilePreview1 = new Label();
        lblName2 = new Label(); txtSuffix2 = new TextBox(); lblFilePreview2 = new Label();
        grpDelay = new GroupBox();
        lblDelayPageLoad = new Label(); numDelayPageLoad = new NumericUpDown();
        lblDelayPopupOpen = new Label(); numDelayPopupOpen = new NumericUpDown();
        lblDelayPopupRender = new Label(); numDelayPopupRender = new NumericUpDown();
        lblDelayAfterSave = new Label(); numDelayAfterSave = new NumericUpDown();
        lblDelayShort = new Label(); numDelayShort = new NumericUpDown();
        btnResetDelay = new Button(); lblDelayUnit = new Label();
        btnCheckVersion = new Button(); btnSave = new Button(); btnCancel = new Button();

        grpFolders.SuspendLayout(); grpFileNames.SuspendLayout(); grpDelay.SuspendLayout();
        foreach (var n in new[] { numDelayPageLoad, numDelayPopupOpen, numDelayPopupRender, numDelayAfterSave, numDelayShort })
            ((System.ComponentModel.ISupportInitialize)n).BeginInit();
        SuspendLayout();

        // ── 폴더 설정 ──
        grpFolders.Text = "폴더 설정";
        grpFolders.Location = new Point(12, 12);
        grpFolders.Size = new Size(540, 80);
        grpFolders.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);

        lblSaveBaseFolder.Text = "저장 폴더:";
        lblSaveBaseFolder.Location = new Point(10, 28);
        lblSaveBaseFolder.Size = new Size(76, 15);
        lblSaveBaseFolder.AutoSize = false;
        lblSaveBaseFolder.Font = new Font("맑은 고딕", 9f);
        lblSaveBaseFolder.TextAlign = ContentAlignment.MiddleLeft;

        txtSaveBaseFolder.Location = new Point(90, 25);
        txtSaveBaseFolder.Size = new Size(348, 23);
        txtSaveBaseFolder.Name = "txtSaveBaseFolder";
        txtSaveBaseFolder.Font = new Font("맑은 고딕", 9f);
        txtSaveBaseFolder.TextChanged += txtSaveBaseFolder_TextChanged;

        btnBrowseSaveFolder.Text = "찾기";
        btnBrowseSaveFolder.Location = new Point(444, 24);
        btnBrowseSaveFolder.Size = new Size(86, 25);
        btnBrowseSaveFolder.FlatStyle = FlatStyle.Flat;
        btnBrowseSaveFolder.Font = new Font("맑은 고딕", 9f);
        btnBrowseSaveFolder.Click += btnBrowseSaveFolder_Click;

        lblFolderPreview.Text = "저장 경로: ";
        lblFolderPreview.Location = new Point(10, 54);
        lblFolderPreview.Size = new Size(520, 18);
        lblFolderPreview.AutoSize = false;
        lblFolderPreview.Font = new Font("맑은 고딕", 8.5f);
        lblFolderPreview.ForeColor = Color.FromArgb(0, 100, 180);

        grpFolders.Controls.AddRange(new Control[] {
            lblSaveBaseFolder, txtSaveBaseFolder, btnBrowseSaveFolder,
            lblFolderPreview
        });

        // ── 파일명 설정 ──
        grpFileNames.Text = "파일명 접미사 (이름 바로 뒤에 붙는 텍스트)";
        grpFileNames.Location = new Point(12, 104);
        grpFileNames.Size = new Size(540, 100);
        grpFileNames.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);

        lblName1.Text = "신고서:";
        lblName1.Location = new Point(10, 30);
        lblName1.Size = new Size(55, 15);
        lblName1.AutoSize = false;
        lblName1.Font = new Font("맑은 고딕", 9f);

        txtSuffix1.Location = new Point(70, 27);
        txtSuffix1.Size = new Size(260, 23);
        txtSuffix1.Name = "txtSuffix1";
        txtSuffix1.Font = new Font("맑은 고딕", 9f);
        txtSuffix1.TextChanged += txtSuffix1_TextChanged;

        lblFilePreview1.Text = "";
        lblFilePreview1.Location = new Point(336, 30);
        lblFilePreview1.Size = new Size(196, 15);
        lblFilePreview1.AutoSize = false;
        lblFilePreview1.Font = new Font("맑은 고딕", 8.5f);
        lblFilePreview1.ForeColor = Color.Gray;

        lblName2.Text = "납부서:";
        lblName2.Location = new Point(10, 62);
        lblName2.Size = new Size(55, 15);
        lblName2.AutoSize = false;
        lblName2.Font = new Font("맑은 고딕", 9f);

        txtSuffix2.Location = new Point(70, 59);
        txtSuffix2.Size = new Size(260, 23);
        txtSuffix2.Name = "txtSuffix2";
        txtSuffix2.Font = new Font("맑은 고딕", 9f);
        txtSuffix2.TextChanged += txtSuffix2_TextChanged;

        lblFilePreview2.Text = "";
        lblFilePreview2.Location = new Point(336, 62);
        lblFilePreview2.Size = new Size(196, 15);
        lblFilePreview2.AutoSize = false;
        lblFilePreview2.Font = new Font("맑은 고딕", 8.5f);
        lblFilePreview2.ForeColor = Color.Gray;

        grpFileNames.Controls.AddRange(new Control[] {
            lblName1, txtSuffix1, lblFilePreview1,
            lblName2, txtSuffix2, lblFilePreview2
        });

        // ── 대기 시간 ──
        grpDelay.Text = "대기 시간 설정 (초)";
        grpDelay.Location = new Point(12, 216);
        grpDelay.Size = new Size(540, 130);
        grpDelay.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);

        lblDelayPageLoad.Text = "페이지 로드:";
        lblDelayPageLoad.Location = new Point(10, 28);
        lblDelayPageLoad.Size = new Size(90, 17);
        lblDelayPageLoad.AutoSize = false;
        lblDelayPageLoad.Font = new Font("맑은 고딕", 9f);

        numDelayPageLoad.Location = new Point(104, 25);
        numDelayPageLoad.Size = new Size(76, 23);
        SetupNum(numDelayPageLoad, 30);

        lblDelayPopupOpen.Text = "팝업 열기:";
        lblDelayPopupOpen.Location = new Point(200, 28);
        lblDelayPopupOpen.Size = new Size(70, 17);
        lblDelayPopupOpen.AutoSize = false;
        lblDelayPopupOpen.Font = new Font("맑은 고딕", 9f);

        numDelayPopupOpen.Location = new Point(274, 25);
        numDelayPopupOpen.Size = new Size(76, 23);
        SetupNum(numDelayPopupOpen, 30);

        lblDelayPopupRender.Text = "팝업 렌더링:";
        lblDelayPopupRender.Location = new Point(364, 28);
        lblDelayPopupRender.Size = new Size(82, 17);
        lblDelayPopupRender.AutoSize = false;
        lblDelayPopupRender.Font = new Font("맑은 고딕", 9f);

        numDelayPopupRender.Location = new Point(450, 25);
        numDelayPopupRender.Size = new Size(76, 23);
        SetupNum(numDelayPopupRender, 30);

        lblDelayAfterSave.Text = "저장 후 대기:";
        lblDelayAfterSave.Location = new Point(10, 62);
        lblDelayAfterSave.Size = new Size(90, 17);
        lblDelayAfterSave.AutoSize = false;
        lblDelayAfterSave.Font = new Font("맑은 고딕", 9f);

        numDelayAfterSave.Location = new Point(104, 59);
        numDelayAfterSave.Size = new Size(76, 23);
        SetupNum(numDelayAfterSave, 60);

        lblDelayShort.Text = "짧은 대기:";
        lblDelayShort.Location = new Point(200, 62);
        lblDelayShort.Size = new Size(70, 17);
        lblDelayShort.AutoSize = false;
        lblDelayShort.Font = new Font("맑은 고딕", 9f);

        numDelayShort.Location = new Point(274, 59);
        numDelayShort.Size = new Size(76, 23);
        SetupNum(numDelayShort, 10);

        lblDelayUnit.Text = "※ 단위: 초 (s)";
        lblDelayUnit.Location = new Point(10, 96);
        lblDelayUnit.AutoSize = true;
        lblDelayUnit.Font = new Font("맑은 고딕", 8.5f);
        lblDelayUnit.ForeColor = Color.Gray;

        btnResetDelay.Text = "기본값으로 초기화";
        btnResetDelay.Location = new Point(390, 88);
        btnResetDelay.Size = new Size(136, 26);
        btnResetDelay.FlatStyle = FlatStyle.Flat;
        btnResetDelay.Font = new Font("맑은 고딕", 9f);
        btnResetDelay.Click += btnResetDelay_Click;

        grpDelay.Controls.AddRange(new Control[] {
            lblDelayPageLoad, numDelayPageLoad,
            lblDelayPopupOpen, numDelayPopupOpen,
            lblDelayPopupRender, numDelayPopupRender,
            lblDelayAfterSave, numDelayAfterSave,
            lblDelayShort, numDelayShort,
            lblDelayUnit, btnResetDelay
        });

        // ── 버튼 ──
        btnCheckVersion.Text = "최신 버전 확인";
        btnCheckVersion.Location = new Point(12, 362);
        btnCheckVersion.Size = new Size(130, 30);
        btnCheckVersion.FlatStyle = FlatStyle.Flat;
        btnCheckVersion.Font = new Font("맑은 고딕", 9f);
        btnCheckVersion.Click += btnCheckVersion_Click;

        btnSave.Text = "저장";
        btnSave.Location = new Point(348, 362);
        btnSave.Size = new Size(96, 30);
        btnSave.FlatStyle = FlatStyle.Flat;
        btnSave.BackColor = Color.FromArgb(0, 123, 255);
        btnSave.ForeColor = Color.White;
        btnSave.FlatAppearance.BorderSize = 0;
        btnSave.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
        btnSave.Click += btnSave_Click;

        btnCancel.Text = "취소";
        btnCancel.Location = new Point(450, 362);
        btnCancel.Size = new Size(96, 30);
        btnCancel.FlatStyle = FlatStyle.Flat;
        btnCancel.Font = new Font("맑은 고딕", 9f);
        btnCancel.Click += btnCancel_Click;

        // ── 폼 ──
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(564, 406);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "WetaxAuto — 옵션 설정";
        Font = new Font("맑은 고딕", 9f);

        Controls.AddRange(new Control[] {
            grpFolders, grpFileNames, grpDelay,
            btnCheckVersion, btnSave, btnCancel
        });

        grpFolders.ResumeLayout(false);
        grpFileNames.ResumeLayout(false);
        grpDelay.ResumeLayout(false); grpDelay.PerformLayout();
        foreach (var n in new[] { numDelayPageLoad, numDelayPopupOpen, numDelayPopupRender, numDelayAfterSave, numDelayShort })
            ((System.ComponentModel.ISupportInitialize)n).EndInit();
        ResumeLayout(false);

        void SetupNum(NumericUpDown n, decimal max)
        {
            n.DecimalPlaces = 1;
            n.Minimum = 0m;
            n.Maximum = max;
            n.Increment = 0.5m;
            n.Font = new Font("맑은 고딕", 9f);
        }
    }

    private System.ComponentModel.IContainer? components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) { components.Dispose(); }
        base.Dispose(disposing);
    }

    // ── 컨트롤 ───────────────────
    private GroupBox grpFolders = null!;
    /// <summary>
    /// These fields are assigned in InitializeComponent, which the constructor calls first. The
    /// null! only suppresses nullable warnings until then.
    /// </summary>
    private Label lblSaveBaseFolder = null!; private TextBox txtSaveBaseFolder = null!; private Button btnBrowseSaveFolder = null!;
    private Label lblFolderPreview = null!;

    private GroupBox grpFileNames = null!;
    private Label lblName1 = null!; private TextBox txtSuffix1 = null!; private Label lblFilePreview1 = null!;
    private Label lblName2 = null!; private TextBox txtSuffix2 = null!; private Label lblFilePreview2 = null!;

    private GroupBox grpDelay = null!;
    private Label lblDelayPageLoad = null!; private NumericUpDown numDelayPageLoad = null!;
    private Label lblDelayPopupOpen = null!; private NumericUpDown numDelayPopupOpen = null!;
    private Label lblDelayPopupRender = null!; private NumericUpDown numDelayPopupRender = null!;
    private Label lblDelayAfterSave = null!; private NumericUpDown numDelayAfterSave = null!;
    private Label lblDelayShort = null!; private NumericUpDown numDelayShort = null!;
    private Button btnResetDelay = null!; private Label lblDelayUnit = null!;

    private Button btnCheckVersion = null!;
    private Button btnSave = null!, btnCancel = null!;
}
