namespace WetaxAutomation
{
    /// <summary>
    /// Form1이 쓰는 색과 오류 로그 대화상자.
    /// </summary>
    internal static class Form1Design
    {
        public static readonly Color AccentOrange = Color.FromArgb(230, 81, 0);
        public static readonly Color ErrorRed     = Color.FromArgb(211, 47, 47);
        public static readonly Color SuccessGreen = Color.FromArgb(46, 125, 50);

        public static Form CreateErrorLogDialog(string[] lines)
        {
            var dlg = new Form
            {
                Text          = "오류 로그 (최근)",
                ClientSize    = new Size(720, 420),
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox   = false,
                Font          = new Font("맑은 고딕", 9F)
            };
            var txtLines = new TextBox
            {
                Dock       = DockStyle.Fill,
                Multiline  = true,
                ReadOnly   = true,
                ScrollBars = ScrollBars.Both,
                WordWrap   = false,
                BackColor  = Color.White,
                Text       = lines.Length > 0 ? string.Join(Environment.NewLine, lines) : "기록된 오류가 없습니다."
            };
            var btnClose = new Button { Text = "닫기", Dock = DockStyle.Bottom, Height = 32, DialogResult = DialogResult.OK };
            dlg.Controls.Add(txtLines);
            dlg.Controls.Add(btnClose);
            dlg.AcceptButton = btnClose;
            return dlg;
        }
    }
}
