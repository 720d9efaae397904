using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using OnlineScanner.Branding;
using OnlineScanner.Core;

namespace OnlineScanner.UI
{
    /// <summary>Ekran wyświetlany w głównym oknie.</summary>
    public class PageBase : NeoControl
    {
        public MainForm Shell { get { return FindForm() as MainForm; } }

        public virtual void OnEntered() { }

        /// <summary>Zapisuje błąd w logu i wraca do ekranu głównego z komunikatem o nieudanym skanowaniu.</summary>
        protected void ReturnHomeAfterFailure(string what, Exception error)
        {
            Logger.Error(what, error.GetBaseException());
            var shell = Shell; // po Navigate ta strona jest już zamknięta
            shell.Navigate(new HomePage());
            shell.SetStatus(S.ScanFailed); // po OnEntered ekranu głównego, który ustawia własny stan
        }
    }

    /// <summary>Główne okno: bez ramki, z własnym paskiem tytułu i linią stanu.</summary>
    public class MainForm : Form
    {
        private readonly int _titleH = Dpi.S(48);
        private readonly int _statusH = Dpi.S(30);
        private readonly NeoButton _close = new NeoButton();
        private readonly NeoButton _min = new NeoButton();
        private readonly NeoButton _folder = new NeoButton();
        private readonly ToolTip _tips = new ToolTip();
        private readonly Image _logo;
        private PageBase _page;
        private string _status = "";
        private bool _drag;
        private Point _dragFrom;

        public MainForm()
        {
            Text = BrandProfile.Current.ProductName;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Dpi.S(900), Dpi.S(600));
            BackColor = Theme.Back;
            DoubleBuffered = true;
            Padding = new Padding(0, _titleH, 0, _statusH);
            var asm = Assembly.GetExecutingAssembly();
            using (var s = asm.GetManifestResourceStream(BrandProfile.Current.IconResource)) Icon = new Icon(s);
            using (var s = asm.GetManifestResourceStream(BrandProfile.Current.LogoResource))
            using (var img = Image.FromStream(s)) _logo = new Bitmap(img);

            TitleButton(_close, Glyph.Close, S.Close, 1).Click += (s, e) => Close();
            TitleButton(_min, Glyph.Minimize, S.Minimize, 2).Click += (s, e) => WindowState = FormWindowState.Minimized;
            TitleButton(_folder, Glyph.Folder, S.PickFolder, 3).Click += (s, e) =>
            {
                var home = _page as HomePage;
                if (home != null) home.StartFolderScan();
            };
            _folder.Visible = false;
        }

        private NeoButton TitleButton(NeoButton b, string glyph, string tip, int slot)
        {
            b.Kind = ButtonKind.Subtle;
            b.Glyph = glyph;
            b.FontPx = 12f;
            b.Bounds = new Rectangle(ClientSize.Width - Dpi.S(44) * slot - Dpi.S(6), Dpi.S(8), Dpi.S(40), Dpi.S(32));
            b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _tips.SetToolTip(b, tip);
            Controls.Add(b);
            return b;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (LicenseStore.IsAccepted()) AfterLicense();
            else Navigate(new LicensePage());
        }

        /// <summary>Po akceptacji licencji: instalacja w katalogu programu, aktualizacja, potem ekran główny.</summary>
        public void AfterLicense()
        {
            try
            {
                if (!Bootstrap.EnsureInstalled())
                {
                    // Uruchomiono zainstalowaną kopię - ta się zamyka.
                    Close();
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, string.Format(S.LicInstallFailed, AppPaths.InstallDir, ex.Message), S.TitleText,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            Navigate(new UpdatePage());
        }

        /// <summary>Zastępuje bieżący ekran nowym (stary jest zwalniany).</summary>
        public void Navigate(PageBase page)
        {
            PageBase old = _page;
            _page = page;
            page.Dock = DockStyle.Fill;
            Controls.Add(page);
            if (old != null)
            {
                Controls.Remove(old);
                old.Dispose();
            }
            _folder.Visible = page is HomePage;
            page.OnEntered();
        }

        public void SetStatus(string text)
        {
            _status = text ?? "";
            Invalidate(new Rectangle(0, ClientSize.Height - _statusH, ClientSize.Width, _statusH));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            _drag = e.Button == MouseButtons.Left && e.Y < _titleH;
            _dragFrom = e.Location;
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_drag) Location = new Point(Location.X + e.X - _dragFrom.X, Location.Y + e.Y - _dragFrom.Y);
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _drag = false;
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Fx.Quality(g);
            using (var b = new SolidBrush(Theme.Panel))
            {
                g.FillRectangle(b, 0, 0, ClientSize.Width, _titleH);
                g.FillRectangle(b, 0, ClientSize.Height - _statusH, ClientSize.Width, _statusH);
            }
            int logo = Dpi.S(24);
            g.DrawImage(_logo, Dpi.S(14), (_titleH - logo) / 2, logo, logo);
            Fx.Text(g, S.TitleText, Fonts.Get(14f, FontStyle.Bold), Theme.Text,
                new RectangleF(Dpi.S(48), 0, Dpi.S(300), _titleH), StringAlignment.Near, StringAlignment.Center);
            Fx.Text(g, _status, Fonts.Get(11f), Theme.TextDim,
                new RectangleF(Dpi.S(14), ClientSize.Height - _statusH, ClientSize.Width - Dpi.S(28), _statusH),
                StringAlignment.Near, StringAlignment.Center);
            using (var p = new Pen(Theme.StrokeSoft))
            {
                g.DrawLine(p, 0, _titleH - 1, ClientSize.Width, _titleH - 1);
                g.DrawLine(p, 0, ClientSize.Height - _statusH, ClientSize.Width, ClientSize.Height - _statusH);
            }
        }
    }
}
