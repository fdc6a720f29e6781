/*
 * Builds a fixed-size about dialog as a one-column table of seven rows: brand, company name,
 * assembly version with the language edition, a short description, a website caption, a clickable
 * link and a button row. The website host changes with Ui.IsEnglish. The link and the copy button
 * both use the full https address built from that host.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ImageToolStudio
{
    public sealed class AboutForm : Form
    {
        public const string CompanyChinese = "深圳市鑫龙物联科技有限公司";
        /// <summary>
        /// This is read again on every access, so the link text follows Ui.IsEnglish as it stands
        /// when the form is built.
        /// </summary>
        public static string WebsiteHost { get { return Ui.IsEnglish ? "www.scanner-vendor.example" : "cn.scanner-vendor.example"; } }
        public static string Website { get { return "https://" + WebsiteHost; } }
        public AboutForm()
        {
            Text = Ui.T("关于公司"); Font = new Font(Ui.IsEnglish ? "Segoe UI" : "Microsoft YaHei UI", 10F);
            ClientSize = new Size(680, 420); MinimumSize = new Size(650, 450); BackColor = Color.White;
            StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(28) };
            // There are seven absolute heights, one per row in order. Adding a row means adding a
            // height here and raising RowCount as well.
            foreach (var h in new[] { 57, 42, 35, 63, 35, 40, 44 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            var brand = new Label { Text = "MIRINIA  /  ImageTool Studio", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 21F, FontStyle.Bold), ForeColor = Color.FromArgb(0, 112, 89) };
            root.Controls.Add(brand, 0, 0);
            root.Controls.Add(new Label { Text = Ui.T(CompanyChinese), Dock = DockStyle.Fill, Font = new Font(Font, FontStyle.Bold), AccessibleName = Ui.T("公司信息") }, 0, 1);
            root.Controls.Add(new Label { Text = Ui.T("版本 ") + typeof(AboutForm).Assembly.GetName().Version.ToString(3) + "  /  " + (Ui.IsEnglish ? Ui.T("全英文版") : Ui.T("中文版")), Dock = DockStyle.Fill, ForeColor = Color.FromArgb(88, 101, 110) }, 0, 2);
            root.Controls.Add(new Label { Text = Ui.T("连接扫描器、查看图像、实时调节参数，并准备和下发设备设置。"), Dock = DockStyle.Fill }, 0, 3);
            root.Controls.Add(new Label { Text = Ui.T("公司网站"), Dock = DockStyle.Fill, ForeColor = Color.FromArgb(88, 101, 110) }, 0, 4);
            var link = new LinkLabel { Text = WebsiteHost, Dock = DockStyle.Fill, LinkColor = Color.FromArgb(0, 112, 89), AccessibleName = Ui.T("访问网站") };
            // If the shell cannot open the address, the error is shown in a message box instead of
            // escaping the click handler.
            link.LinkClicked += delegate { try { Process.Start(new ProcessStartInfo(Website) { UseShellExecute = true }); } catch (Exception ex) { Ui.ShowMessage(this, ex.Message, Ui.T("公司网站"), MessageBoxButtons.OK, MessageBoxIcon.Information); } };
            root.Controls.Add(link, 0, 5);
            // With a right-to-left flow, the first control added (close) sits at the right edge
            // and copy sits to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var close = new Button { Text = Ui.T("关闭"), Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
            var copy = new Button { Text = Ui.T("复制网址"), Width = 135, Height = 32 };
            copy.Click += delegate { Clipboard.SetText(Website); };
            buttons.Controls.Add(close); buttons.Controls.Add(copy); root.Controls.Add(buttons, 0, 6);
            // Close is both the cancel and the accept button, so Esc and Enter both dismiss the
            // dialog with DialogResult.Cancel.
            CancelButton = close; AcceptButton = close; Controls.Add(root);
        }
    }
}
