using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OnlineScanner.Branding;
using OnlineScanner.Core;

namespace OnlineScanner.UI
{
    public class UpdatePage : PageBase
    {
        private readonly NeoProgressBar _bar = new NeoProgressBar();
        private readonly NeoButton _retry = new NeoButton();
        private CancellationTokenSource _cts;
        private string _message = S.UpdConnecting;
        private bool _failed;

        public UpdatePage()
        {
            Controls.Add(_bar);
            _retry.Text = S.Retry;
            _retry.Glyph = Glyph.Refresh;
            _retry.Visible = false;
            _retry.Click += (s, e) => Start();
            Controls.Add(_retry);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _cts != null) { _cts.Cancel(); }
            base.Dispose(disposing);
        }

        public override void OnEntered()
        {
            Start();
        }

        private void Start()
        {
            _failed = false;
            _retry.Visible = false;
            _message = S.UpdConnecting;
            _bar.Value = 0f;
            Shell.SetStatus(S.UpdTitle);
            Invalidate();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            IProgress<UpdateProgress> prog = new Progress<UpdateProgress>(p =>
            {
                _bar.Value = p.Percent / 100f;
                _message = PhaseText(p);
                Invalidate();
            });
            Task.Factory.StartNew(() => new UpdateService().Run(prog, ct), ct, TaskCreationOptions.None, TaskScheduler.Default)
                .ContinueWith(Finish, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private static string PhaseText(UpdateProgress p)
        {
            switch (p.Phase)
            {
                case UpdatePhase.CheckingManifest: return S.UpdManifest;
                case UpdatePhase.DownloadingPackage: return string.Format(S.UpdDownloading, p.Detail);
                case UpdatePhase.Verifying: return S.UpdVerifying;
                case UpdatePhase.Installing: return S.UpdInstalling;
                case UpdatePhase.SelfUpdate: return S.UpdSelf;
                default: return S.UpdDone;
            }
        }

        private void Finish(Task<UpdateResult> t)
        {
            if (IsDisposed || Shell == null)
            {
                return;
            }
            if (t.IsFaulted || t.IsCanceled)
            {
                Logger.Error("Aktualizacja nie powiodla sie", t.Exception == null ? null : t.Exception.GetBaseException());
                _failed = true;
                _message = S.UpdFailed;
                _retry.Visible = true;
                Shell.SetStatus(S.UpdFailed);
                Invalidate();
                return;
            }
            UpdateResult r = t.Result;
            Session.PackageVersion = r.PackageVersion;
            Session.BasesDate = r.BasesDate;
            if (r.SelfUpdateRequired)
            {
                // Nowa wersja programu podmienia tę po jej zamknięciu i uruchamia się ponownie.
                SelfUpdater.BeginSelfUpdate(r.SelfUpdateStaged);
                Shell.Close();
                return;
            }
            Shell.Navigate(new HomePage());
        }

        protected override void OnResize(EventArgs e)
        {
            var barw = Dpi.S(420);
            _bar.Bounds = new Rectangle((Width - barw) / 2, Height / 2 + Dpi.S(10), barw, Dpi.S(10));
            _retry.Bounds = new Rectangle((Width - Dpi.S(210)) / 2, _bar.Bottom + Dpi.S(30), Dpi.S(210), Dpi.S(42));
            base.OnResize(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Fx.Quality(g);
            Fx.Text(g, S.UpdTitle, Fonts.Get(22, FontStyle.Bold), Theme.Text,
                new RectangleF(0, Height / 2f - Dpi.F(80), Width, Dpi.F(32)), StringAlignment.Center, StringAlignment.Center);
            Fx.Text(g, _message, Fx.Fit(g, _message, 13, FontStyle.Regular, Width - Dpi.F(40), 10), _failed ? Theme.Warn : Theme.TextDim,
                new RectangleF(0, Height / 2f - Dpi.F(36), Width, Dpi.F(24)), StringAlignment.Center, StringAlignment.Center);
        }
    }
}
