using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using OnlineScanner.Branding;
using OnlineScanner.Core;

namespace OnlineScanner.UI
{
    public class LicensePage : PageBase
    {
        private readonly TextBox _text = new TextBox();
        private readonly CheckBox _check = new CheckBox();
        private readonly NeoButton _accept = new NeoButton();
        private readonly NeoButton _decline = new NeoButton();

        public LicensePage()
        {
            _text.Multiline = true;
            _text.ReadOnly = true;
            _text.ScrollBars = ScrollBars.Vertical;
            _text.BorderStyle = BorderStyle.None;
            _text.BackColor = Theme.Panel;
            _text.ForeColor = Theme.Text;
            _text.Font = Fonts.Get(12f);
            _text.Text = LicenseStore.Text.Replace("\n", "\r\n");
            Controls.Add(_text);

            _check.Text = S.LicCheck;
            _check.ForeColor = Theme.Text;
            _check.Font = Fonts.Get(12f);
            _check.CheckedChanged += (s, e) => _accept.Enabled = _check.Checked;
            Controls.Add(_check);

            _accept.Text = S.LicAccept;
            _accept.Enabled = false;
            _accept.Click += (s, e) => Accept();
            Controls.Add(_accept);

            _decline.Text = S.LicDecline;
            _decline.Kind = ButtonKind.Ghost;
            _decline.Click += (s, e) => Shell.Close();
            Controls.Add(_decline);
        }

        private void Accept()
        {
            try
            {
                LicenseStore.MarkAccepted();
            }
            catch (Exception ex)
            {
                Logger.Error("Zapis akceptacji licencji", ex);
                MessageBox.Show(FindForm(), string.Format(S.LicSaveFailed, Path.GetDirectoryName(AppPaths.LicenseFile), ex.Message),
                    S.TitleText, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Shell.AfterLicense();
        }

        public override void OnEntered()
        {
            Shell.SetStatus(S.LicStatus);
        }

        protected override void OnResize(EventArgs e)
        {
            var side = Dpi.S(40);
            _text.Bounds = new Rectangle(side, Dpi.S(92), Width - side * 2, Height - Dpi.S(92) - Dpi.S(120));
            _check.Bounds = new Rectangle(side, _text.Bottom + Dpi.S(14), Width - side * 2, Dpi.S(26));
            _decline.Bounds = new Rectangle(Width - side - Dpi.S(170), Height - Dpi.S(62), Dpi.S(170), Dpi.S(42));
            _accept.Bounds = new Rectangle(_decline.Left - Dpi.S(184), Height - Dpi.S(62), Dpi.S(170), Dpi.S(42));
            base.OnResize(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Fx.Quality(g);
            var x = Dpi.F(40);
            Fx.Text(g, S.LicTitle, Fonts.Get(21, FontStyle.Bold), Theme.Text,
                new RectangleF(x, Dpi.F(24), Width - x * 2, Dpi.F(30)), StringAlignment.Near, StringAlignment.Center);
            var lead = string.Format(S.LicLead, BrandProfile.Current.ProductName);
            Fx.Text(g, lead, Fx.Fit(g, lead, 12, FontStyle.Regular, Width - x * 2, 10), Theme.TextDim,
                new RectangleF(x, Dpi.F(56), Width - x * 2, Dpi.F(26)), StringAlignment.Near, StringAlignment.Center);
        }
    }
}
