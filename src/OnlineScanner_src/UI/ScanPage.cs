/*
 * Runs the scan over Session.Items on a thread-pool task with a ScanSession. The session uses
 * MockScanBackend or EngineScanBackend, depending on AppConfig.MockScan. Progress reports land in
 * _pending, and a 60 ms timer copies the newest one into the radar, bar and file ticker and
 * repaints the statistics. The stop button cancels the shared token. On the UI thread, the
 * continuation then saves the summary and opens ResultsPage, or returns home when nothing was
 * found after a stop. A fault goes to ReturnHomeAfterFailure.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OnlineScanner.Core;

namespace OnlineScanner.UI
{
    public class ScanPage : PageBase
    {
        private readonly ScanRadar _radar = new ScanRadar();
        private readonly FileTicker _ticker = new FileTicker();
        private readonly NeoProgressBar _bar = new NeoProgressBar();
        private readonly NeoButton _cancel = new NeoButton();
        private readonly System.Diagnostics.Stopwatch _sw = new System.Diagnostics.Stopwatch();
        private CancellationTokenSource _cts;
        /// <summary>
        /// Only the newest report is kept; each report overwrites it, and ApplyProgress sets it
        /// back to null once applied.
        /// </summary>
        private ScanProgress _pending;
        /// <summary>
        /// Starts as an empty report, so OnPaint has values to draw before the first report
        /// arrives.
        /// </summary>
        private ScanProgress _last = new ScanProgress();
        /// <summary>
        /// Holds the threat count from the last applied report; a rise in it tells the radar ping
        /// that something new was found.
        /// </summary>
        private int _shownFound;
        private readonly System.Windows.Forms.Timer _tick;
        private bool _canceled;
        /// <summary>
        /// The UTC time of the stop request, from which OnPaint derives the pulsing stop label.
        /// </summary>
        private DateTime _stopRequested;

        public ScanPage()
        {
            Controls.Add(_radar);
            Controls.Add(_ticker);
            Controls.Add(_bar);
            _cancel.Text = "Przerwij skanowanie";
            _cancel.Kind = ButtonKind.Ghost;
            _cancel.Click += (s, e) => RequestStop();
            Controls.Add(_cancel);
            _tick = new System.Windows.Forms.Timer { Interval = 60 };
            _tick.Tick += (s, e) => ApplyProgress();
            _tick.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _tick.Dispose();
                if (_cts != null) { _cts.Cancel(); }
            }
            base.Dispose(disposing);
        }

        protected override void OnResize(EventArgs e)
        {
            // The radar side is Height minus Dpi.S(140), clamped to between Dpi.S(180) and
            // Dpi.S(264), and vertically centred with a Dpi.S(12) upward shift.
            var radar = Math.Max(Dpi.S(180), Math.Min(Dpi.S(264), Height - Dpi.S(140)));
            _radar.Bounds = new Rectangle(Dpi.S(38), (Height - radar) / 2 - Dpi.S(12), radar, radar);

            var x = _radar.Right + Dpi.S(34);
            var w = Width - x - Dpi.S(38);
            // The ticker starts Dpi.S(164) below the radar top, leaving room for the title and the
            // two rows of statistics that OnPaint draws above it.
            _ticker.Bounds = new Rectangle(x, _radar.Top + Dpi.S(164), w, Dpi.S(118));
            _bar.Bounds = new Rectangle(x, _ticker.Bottom + Dpi.S(16), w, Dpi.S(10));
            _cancel.Bounds = new Rectangle(x, _bar.Bottom + Dpi.S(20), Dpi.S(190), Dpi.S(40));
            base.OnResize(e);
        }

        public override void OnEntered()
        {
            if (Shell != null)
            {
                Shell.SetStatus("Skanowanie w toku");
            }
            var items = Session.Items ?? new System.Collections.Generic.List<CollectedItem>();
            _radar.Total = items.Count;
            _sw.Restart();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // Progress<T> posts its callback to the synchronization context captured here, so
            // _pending is written on the UI thread that the timer also runs on.
            IProgress<ScanProgress> prog = new Progress<ScanProgress>(p => _pending = p);
            IScanBackend backend = AppConfig.MockScan ? (IScanBackend)new MockScanBackend() : new EngineScanBackend();
            var session = new ScanSession(backend);
            // TaskScheduler.Default keeps session.Run on the thread pool instead of the UI thread.
            Task.Factory.StartNew(() => session.Run(items, prog, ct), ct, TaskCreationOptions.None, TaskScheduler.Default)
                .ContinueWith(t =>
                {
                    _sw.Stop();
                    if (IsDisposed || Shell == null)
                    {
                        return;
                    }
                    if (t.IsFaulted)
                    {
                        ReturnHomeAfterFailure("Skanowanie nie powiodlo sie", t.Exception);
                        return;
                    }
                    // A canceled task results from a token cancelled before the start, or from Run
                    // throwing OperationCanceledException for ct, and leads straight home.
                    if (t.IsCanceled)
                    {
                        Shell.Navigate(new HomePage());
                        return;
                    }
                    var summary = t.Result;
                    // After a stop or interruption with no findings there is nothing to show, so
                    // the page goes home and the last-scan data is left unchanged.
                    if (_canceled || summary.Interrupted)
                    {
                        if (summary.Findings.Count == 0)
                        {
                            Shell.Navigate(new HomePage());
                            return;
                        }
                    }
                    Session.Summary = summary;
                    // LastScan and LastScanned feed the last-scan tile on HomePage.
                    Session.LastScan = DateTime.Now;
                    Session.LastScanned = summary.Scanned;
                    Shell.Navigate(new ResultsPage());
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void RequestStop()
        {
            // _canceled makes repeated requests do nothing; the disabled button blocks them
            // anyway.
            if (_canceled)
            {
                return;
            }
            _canceled = true;
            _stopRequested = DateTime.UtcNow;
            _cancel.Text = "Zatrzymywanie…";
            _cancel.Enabled = false;
            if (Shell != null)
            {
                Shell.SetStatus("Trwa zatrzymywanie skanowania…");
            }
            // The page is repainted before cancelling, so the stop label appears at once.
            Invalidate();
            if (_cts != null)
            {
                _cts.Cancel();
            }
        }

        private void ApplyProgress()
        {
            var p = _pending;
            // Even without a new report the page is repainted, so the elapsed time and the pulsing
            // stop label keep moving.
            if (p == null)
            {
                Invalidate();
                return;
            }
            _pending = null;
            _last = p;
            var grew = p.Found > _shownFound;
            _shownFound = p.Found;
            _radar.Scanned = p.Scanned;
            _radar.Found = p.Found;
            _radar.Ping(grew);
            // A zero Total shows a full bar instead of dividing by zero; 250 of 1000 scanned gives
            // 0.25.
            _bar.Value = p.Total == 0 ? 1f : (float)p.Scanned / p.Total;
            _ticker.Push(Shorten(p.CurrentFile));
            Invalidate();
        }

        private static string Shorten(string path)
        {
            if (string.IsNullOrEmpty(path)) { return ""; }
            // Long paths keep the first 26 and last 33 characters around "...", which makes 62
            // characters. A 100-character path is therefore cut to 62, and paths of 62 or fewer
            // stay whole.
            return path.Length <= 62 ? path : path.Substring(0, 26) + "..." + path.Substring(path.Length - 33);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Fx.Quality(g);
            // Panel statystyk — w prawej kolumnie, obok radaru.
            var px = _radar.Right + Dpi.S(34);
            var pw = Width - px - Dpi.S(38);
            if (_canceled)
            {
                // ph = 0.5+0.5·cos(seconds since stop·4) stays in 0..1, so the label alpha moves
                // between 150 and 255, starting at 255.
                var ph = 0.5 + 0.5 * Math.Cos((DateTime.UtcNow - _stopRequested).TotalSeconds * 4.0);
                var stopFont = Fx.Fit(g, "Trwa zatrzymywanie skanowania…", 21, FontStyle.Bold, pw, 14);
                Fx.Text(g, "Trwa zatrzymywanie skanowania…", stopFont, Theme.Alpha(Theme.Warn, (int)(150 + 105 * ph)),
                    new RectangleF(px, _radar.Top + Dpi.F(2), pw, Dpi.F(32)), StringAlignment.Near, StringAlignment.Center);
            }
            else
            {
                Fx.Text(g, "Skanowanie w toku", Fonts.Get(21, FontStyle.Bold), Theme.Text,
                    new RectangleF(px, _radar.Top + Dpi.F(2), pw, Dpi.F(32)), StringAlignment.Near, StringAlignment.Center);
            }

            var labels = new[] { "Przeskanowano", "Zagrożenia", "Prędkość", "Czas" };
            var values = new[]
            {
                _last.Scanned.ToString("N0"),
                _last.Found.ToString("N0"),
                _last.FilesPerSecond.ToString("N0") + " plików/s",
                _sw.Elapsed.ToString("mm\\:ss")
            };
            // The threat count takes the accent colour once anything is found.
            var colors = new[] { Theme.Text, _last.Found > 0 ? Theme.Accent : Theme.Text, Theme.Text, Theme.Text };
            // The statistics form a 2×2 grid: i % 2 picks the column, i / 2 the row, so i = 3
            // lands in the right column of the second row.
            var cw = pw / 2f - Dpi.F(8);
            for (var i = 0; i < 4; i++)
            {
                var cx = px + (i % 2) * (cw + Dpi.F(16));
                var cy = _radar.Top + Dpi.F(40) + (i / 2) * Dpi.F(46);
                Fx.Text(g, labels[i], Fonts.Get(10.5f), Theme.TextDim,
                    new RectangleF(cx, cy, cw, Dpi.F(15)), StringAlignment.Near, StringAlignment.Center);
                Fx.Text(g, values[i], Fonts.Get(17, FontStyle.Bold), colors[i],
                    new RectangleF(cx, cy + Dpi.F(15), cw, Dpi.F(24)), StringAlignment.Near, StringAlignment.Center);
            }
            Fx.Text(g, "Sprawdzany plik", Fonts.Get(10.5f), Theme.TextFaint,
                new RectangleF(px, _ticker.Top - Dpi.F(19), pw, Dpi.F(17)), StringAlignment.Near, StringAlignment.Center);
        }
    }
}
