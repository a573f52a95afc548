/*
 * A form for generating license text: the user enters a MAC address, a customer name and an
 * optional expiry, and LicenseManager.GenerateLicense builds the result. The constructor builds
 * the controls first and only then writes this PC's own MAC address into the top label, so that
 * value can be copied into the MAC field. Clicking Generate reads and normalizes the three inputs
 * and shows the result in a read-only box. The copy button puts that text on the clipboard.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace WetaxAutomation
{
    // 라이선스 생성기 폼 (개발자 내부용)
    internal class FormKeygen : Form
    {
        private TextBox txtMac, txtCustomer, txtExpiry, txtResult;
        private Button btnGenerate, btnCopy, btnClose;
        private Label  lblMac, lblCustomer, lblExpiry, lblResult, lblMyMac;

        internal FormKeygen()
        {
            BuildUI();
            // This must run after BuildUI, because lblMyMac is created there and is still null
            // before it.
            lblMyMac.Text = "이 PC MAC: " + LicenseManager.GetMacAddress();
        }

        private void BuildUI()
        {
            Text            = "WetaxAuto — 라이선스 생성 (내부용)";
            ClientSize      = new Size(500, 310);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterScreen;

            // No Text is set here; the constructor fills it with the local MAC address once
            // BuildUI returns.
            lblMyMac = new Label
            {
                AutoSize  = true,
                Location  = new Point(12, 12),
                Font      = new Font("Consolas", 9f, FontStyle.Bold),
                ForeColor = Color.DarkBlue
            };

            lblMac = new Label { Text = "구매자 MAC 주소:", AutoSize = true, Location = new Point(12, 44) };
            txtMac = new TextBox { Location = new Point(160, 41), Size = new Size(200, 23), PlaceholderText = "AA:BB:CC:DD:EE:FF" };

            lblCustomer = new Label { Text = "구매자 이름:", AutoSize = true, Location = new Point(12, 76) };
            txtCustomer = new TextBox { Location = new Point(160, 73), Size = new Size(200, 23), PlaceholderText = "홍길동 세무사무소" };

            lblExpiry = new Label { Text = "만료일 (YYYYMMDD):", AutoSize = true, Location = new Point(12, 108) };
            txtExpiry = new TextBox { Location = new Point(160, 105), Size = new Size(120, 23), Text = "20261231" };

            btnGenerate = new Button
            {
                Text      = "라이선스 생성",
                Location  = new Point(160, 140),
                Size      = new Size(130, 30),
                BackColor = Color.FromArgb(21, 101, 192),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnGenerate.FlatAppearance.BorderSize = 0;
            btnGenerate.Click += (s, e) => Generate();

            lblResult = new Label { Text = "생성된 라이선스 (license.dat 내용):", AutoSize = true, Location = new Point(12, 184) };
            txtResult = new TextBox
            {
                Location  = new Point(12, 204),
                Size      = new Size(472, 56),
                Multiline = true,
                ReadOnly  = true,
                BackColor = Color.FromArgb(240, 240, 240),
                Font      = new Font("Consolas", 8f)
            };

            btnCopy = new Button { Text = "클립보드 복사", Location = new Point(12, 270), Size = new Size(110, 28) };
            btnCopy.Click += (s, e) =>
            {
                // Clipboard.SetText throws on a null or empty string, so copying before anything
                // is generated does nothing.
                if (!string.IsNullOrEmpty(txtResult.Text))
                    Clipboard.SetText(txtResult.Text);
            };

            btnClose = new Button { Text = "닫기", Location = new Point(374, 270), Size = new Size(110, 28) };
            btnClose.Click += (s, e) => Close();

            Controls.AddRange(new Control[] {
                lblMyMac, lblMac, txtMac, lblCustomer, txtCustomer,
                lblExpiry, txtExpiry, btnGenerate, lblResult, txtResult,
                btnCopy, btnClose
            });
        }

        private void Generate()
        {
            // Only surrounding spaces and letter case are normalized: "aa:bb:cc:dd:ee:ff" becomes
            // "AA:BB:CC:DD:EE:FF", but separators are passed on exactly as typed.
            string mac      = txtMac.Text.Trim().ToUpperInvariant();
            string customer = txtCustomer.Text.Trim();
            string expiryStr = txtExpiry.Text.Trim();

            // Only the MAC address and the customer name are required; a blank expiry is not
            // rejected here.
            if (string.IsNullOrEmpty(mac) || string.IsNullOrEmpty(customer))
            {
                MessageBox.Show("MAC 주소와 구매자 이름을 입력하세요.", "입력 오류",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Any expiry text that is not exactly eight digits forming a valid yyyyMMdd date, such
            // as an empty field or a date with dashes, leaves expiry null. No warning is shown,
            // and GenerateLicense still runs with null.
            DateTime? expiry = null;
            if (DateTime.TryParseExact(expiryStr, "yyyyMMdd", null,
                System.Globalization.DateTimeStyles.None, out DateTime dt))
                expiry = dt;

            string dat = LicenseManager.GenerateLicense(mac, customer, expiry);
            txtResult.Text = dat;
        }
    }
}
