/*
 * Shows the preparation step while artifacts are gathered for a scan, then hands the gathered
 * items to the scan page. OnEntered starts ArtifactHarvester.Harvest on a background task with a
 * fresh cancellation token. A continuation on the UI thread stores the result in Session.Items and
 * opens ScanPage, or calls ReturnHomeAfterFailure on a fault. The cancel button and Dispose both
 * cancel the token, and the button also returns to HomePage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OnlineScanner.Core;

namespace OnlineScanner.UI
{
    public class CollectPage : PageBase
    {
        /// <summary>
        /// When null, OnEntered harvests with ArtifactHarvester.DefaultCollectors(); HomePage
        /// passes a one-element FolderCollector list for a folder scan.
        /// </summary>
        private readonly IList<IArtifactCollector> _collectors;
        private readonly PrepOrbit _orbit = new PrepOrbit();
        private readonly NeoProgressBar _bar = new NeoProgressBar();
        private readonly NeoButton _cancel = new NeoButton();
        /// <summary>
        /// Created anew on every OnEntered and cancelled from the button and from Dispose; both
        /// check for null because either can run before OnEntered.
        /// </summary>
        private CancellationTokenSource _cts;

        public CollectPage() : this(null) { }

        public CollectPage(IList<IArtifactCollector> collectors)
        {
            _collectors = collectors;
            Controls.Add(_orbit);
            _bar.Indeterminate = true;
            Controls.Add(_bar);
            _cancel.Text = "Przerwij skanowanie";
            _cancel.Kind = ButtonKind.Ghost;
            _cancel.Click += (s, e) =>
            {
                if (_cts != null) { _cts.Cancel(); }
                Shell.Navigate(new HomePage());
            };
            Controls.Add(_cancel);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _cts != null) { _cts.Cancel(); }
            base.Dispose(disposing);
        }

        protected override void OnResize(EventArgs e)
        {
            // The orb side is Height minus Dpi.S(216), held between Dpi.S(160) and Dpi.S(236), so
            // short or tall pages still get a usable orb.
            var orb = Math.Max(Dpi.S(160), Math.Min(Dpi.S(236), Height - Dpi.S(216)));
            _orbit.Bounds = new Rectangle((Width - orb) / 2, Dpi.S(40), orb, orb);
            var barw = Dpi.S(380);
            // The bar is placed from _orbit.Bottom and the button from _bar.Bottom, so the orbit
            // must be laid out first.
            _bar.Bounds = new Rectangle((Width - barw) / 2, _orbit.Bottom + Dpi.S(70), barw, Dpi.S(10));
            _cancel.Bounds = new Rectangle((Width - Dpi.S(190)) / 2, _bar.Bottom + Dpi.S(24), Dpi.S(190), Dpi.S(40));
            base.OnResize(e);
        }

        public override void OnEntered()
        {
            if (Shell != null)
            {
                Shell.SetStatus("Przygotowanie do skanowania");
            }
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // Passing ct to StartNew means a token cancelled before the task starts gives a
            // canceled task without running Harvest.
            Task.Factory.StartNew<IList<CollectedItem>>(() =>
                new ArtifactHarvester().Harvest(_collectors ?? ArtifactHarvester.DefaultCollectors(), null, ct), ct)
                .ContinueWith(t =>
                {
                    // The continuation can run after the user has left the page, so a disposed
                    // page, a missing Shell or a cancelled task ends here without navigating.
                    if (IsDisposed || Shell == null || t.IsCanceled)
                    {
                        return;
                    }
                    if (t.IsFaulted)
                    {
                        ReturnHomeAfterFailure("Przygotowanie skanowania nie powiodlo sie", t.Exception);
                        return;
                    }
                    // ScanPage.OnEntered reads Session.Items, so it must be set before navigating.
                    Session.Items = t.Result;
                    Shell.Navigate(new ScanPage());
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Fx.Quality(g);
            // Both captions are placed relative to _orbit.Bottom, so they follow the layout from
            // OnResize.
            Fx.Text(g, "Przygotowanie do skanowania", Fonts.Get(21, FontStyle.Bold), Theme.Text,
                new RectangleF(0, _orbit.Bottom + Dpi.F(14), Width, Dpi.F(30)), StringAlignment.Center, StringAlignment.Center);
            Fx.Text(g, "To potrwa tylko chwilę…", Fonts.Get(12), Theme.TextDim,
                new RectangleF(0, _orbit.Bottom + Dpi.F(42), Width, Dpi.F(22)), StringAlignment.Center, StringAlignment.Center);
        }
    }
}
