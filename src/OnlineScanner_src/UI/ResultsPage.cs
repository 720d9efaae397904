/*
 * Shows the scan result from Session.Summary in one of two modes. In the clean mode there are no
 * findings, and a pulsing success circle and a finish button are shown. In the findings mode a
 * ThreatList has a select-all toggle, a remove button and a button back to the home page. Clean
 * runs Remediator.Apply on the selected findings in the background, then on the UI thread drops
 * the removed ones from the list. When the list empties it switches to the clean mode. A 33 ms
 * timer advances the _t animation clock, which OnPaint reads together with _clean, _cleaning and
 * _cleanMessage.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OnlineScanner.Core;

namespace OnlineScanner.UI
{
    public class ResultsPage : PageBase
    {
        private readonly ThreatList _list = new ThreatList();
        private readonly NeoButton _remove = new NeoButton();
        private readonly NeoButton _continue = new NeoButton();
        private readonly NeoButton _all = new NeoButton();
        private readonly System.Windows.Forms.Timer _tick;
        /// <summary>
        /// Set at construction from the finding count and again by Clean when the list empties. It
        /// picks the layout in OnResize and the drawing in OnPaint.
        /// </summary>
        private bool _clean;
        /// <summary>
        /// True while the remediation task runs. It keeps the remove button disabled, switches the
        /// subtitle to the removal text and keeps the timer repainting.
        /// </summary>
        private bool _cleaning;
        /// <summary>
        /// Grows by 0.033 per timer tick, roughly seconds, and feeds the pulse in OnPaint.
        /// </summary>
        private float _t;
        /// <summary>
        /// Null until a removal finishes. After that it replaces the default headline in the clean
        /// mode and the default subtitle in the findings mode.
        /// </summary>
        private string _cleanMessage;

        public ResultsPage()
        {
            // A null Session.Summary is replaced by a new ScanSummary, so the page can still be
            // built.
            var sum = Session.Summary ?? new ScanSummary();
            _clean = sum.Findings.Count == 0;
            Controls.Add(_list);
            _list.SetItems(sum.Findings);
            _list.SelectionChanged += (s, e) => UpdateButtons();
            _all.Text = "Odznacz wszystkie";
            _all.Kind = ButtonKind.Subtle;
            _all.FontPx = 12.5f;
            _all.Click += (s, e) =>
            {
                // Acts as a toggle: if anything is selected, everything is cleared, otherwise
                // everything is selected. UpdateButtons then relabels the button to match.
                var all = _list.SelectedCount > 0;
                _list.SetAll(!all);
                UpdateButtons();
            };
            Controls.Add(_all);
            _remove.Text = "Usuń zaznaczone";
            _remove.Kind = ButtonKind.Danger;
            _remove.Glyph = "\uE74D";
            _remove.Click += (s, e) => Clean();
            Controls.Add(_remove);
            // With no findings this is the only visible button, labelled as the finish action;
            // otherwise it is a plain way back home.
            _continue.Text = _clean ? "Zakończ" : "Powrót do ekranu głównego";
            _continue.Kind = _clean ? ButtonKind.Primary : ButtonKind.Ghost;
            _continue.Click += (s, e) => Shell.Navigate(new HomePage());
            Controls.Add(_continue);
            _list.Visible = !_clean;
            _remove.Visible = !_clean;
            _all.Visible = !_clean;

            _tick = new System.Windows.Forms.Timer { Interval = 33 };
            // Ticks run all the time, but repaint only while the success pulse or the removal text
            // is shown.
            _tick.Tick += (s, e) => { _t += 0.033f; if (_clean || _cleaning) { Invalidate(); } };
            _tick.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _tick.Dispose(); }
            base.Dispose(disposing);
        }

        public override void OnEntered()
        {
            if (Shell != null)
            {
                var sum = Session.Summary ?? new ScanSummary();
                // The count comes from the list, which Clean may have shortened, not from the
                // summary.
                var msg = _clean
                    ? "Nie znaleziono zagrożeń"
                    : string.Format("Wykryto zagrożenia: {0}", _list.Items.Count);
                if (sum.Interrupted)
                {
                    msg = "Skanowanie przerwane  |  " + msg;
                }
                Shell.SetStatus(msg);
            }
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            var n = _list.SelectedCount;
            // Removal needs at least one selected finding and no removal already running.
            _remove.Enabled = n > 0 && !_cleaning;
            _all.Text = n > 0 ? "Odznacz wszystkie" : "Zaznacz wszystkie";
        }

        protected override void OnResize(EventArgs e)
        {
            var side = Dpi.S(40);
            // In the clean mode only the continue button is placed, because the list and the other
            // two buttons are hidden.
            if (_clean)
            {
                _continue.Bounds = new Rectangle((Width - Dpi.S(210)) / 2, Height - Dpi.S(78), Dpi.S(210), Dpi.S(42));
            }
            else
            {
                _all.Bounds = new Rectangle(Width - side - Dpi.S(160), Dpi.S(58), Dpi.S(160), Dpi.S(30));
                // The list fills the space between the header strip, which ends at Dpi.S(96), and
                // the bottom button strip, which is Dpi.S(78) high.
                _list.Bounds = new Rectangle(side, Dpi.S(96), Width - side * 2, Height - Dpi.S(96) - Dpi.S(78));
                _remove.Bounds = new Rectangle(side, Height - Dpi.S(66), Dpi.S(215), Dpi.S(42));
                _continue.Bounds = new Rectangle(Width - side - Dpi.S(190), Height - Dpi.S(66), Dpi.S(190), Dpi.S(42));
            }
            base.OnResize(e);
        }

        private void Clean()
        {
            // The flags and disabled buttons are set before the task starts, so no second removal
            // can begin and the user cannot leave while one runs.
            _cleaning = true;
            UpdateButtons();
            _remove.Enabled = false;
            _continue.Enabled = false;
            // The selection is copied on the UI thread, and the background task and the removal
            // loop both work on this copy.
            var selected = _list.Items.Where(f => f.Selected).ToList();
            var cts = new CancellationTokenSource();
            Task.Factory.StartNew(() => Remediator.Apply(selected, cts.Token))
                .ContinueWith(t =>
                {
                    // The flags are reset before the IsDisposed check, so they are restored even
                    // if the page is gone.
                    _cleaning = false;
                    _continue.Enabled = true;
                    if (t.IsFaulted)
                    {
                        Logger.Error("Usuwanie zagrozen nie powiodlo sie", t.Exception.GetBaseException());
                    }
                    if (IsDisposed)
                    {
                        return;
                    }
                    // On a fault an empty Outcome supplies Succeeded and RestartRequired for the
                    // message, and the loop below removes nothing.
                    var res = t.IsFaulted ? new Remediator.Outcome() : t.Result;
                    foreach (var f in selected)
                    {
                        // A finding leaves the list only if the task succeeded and it is not in
                        // FailedFindings, so failed ones stay visible.
                        if (t.IsFaulted || res.FailedFindings.Contains(f))
                        {
                            continue;
                        }
                        _list.Items.Remove(f);
                    }
                    // SetItems receives a new list holding the remaining items, not the list it
                    // currently exposes as Items.
                    _list.SetItems(new System.Collections.Generic.List<ScanFinding>(_list.Items));
                    // For example, 3 removals with RestartRequired give "Usunięto zagrożenia: 3"
                    // followed by the note that some files go on restart.
                    _cleanMessage = string.Format("Usunięto zagrożenia: {0}", res.Succeeded)
                                    + (res.RestartRequired ? "  Część plików zostanie usunięta po ponownym uruchomieniu komputera." : "");
                    if (_list.Items.Count == 0)
                    {
                        _clean = true;
                        _list.Visible = false;
                        _remove.Visible = false;
                        _all.Visible = false;
                        _continue.Text = "Zakończ";
                        _continue.Kind = ButtonKind.Primary;
                        // The layout depends on _clean, so OnResize is called directly to move the
                        // continue button into its centred place.
                        OnResize(EventArgs.Empty);
                    }
                    UpdateButtons();
                    Invalidate();
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Fx.Quality(g);
            var sum = Session.Summary ?? new ScanSummary();
            if (_clean)
            {
                var c = new PointF(Width / 2f, Height / 2f - Dpi.F(52));
                var r = Dpi.F(54);
                // pulse swings between 0 and 1 with sin(_t·1.8). The glow radius therefore moves
                // between 2r and 2.12r, and its alpha between 44 and 68.
                var pulse = 0.5f + 0.5f * (float)Math.Sin(_t * 1.8);
                Fx.RadialGlow(g, c, r * (2f + 0.12f * pulse), Theme.Ok, 44 + (int)(24 * pulse));
                using (var fill = new SolidBrush(Theme.Alpha(Theme.Ok, 34)))
                {
                    g.FillEllipse(fill, c.X - r, c.Y - r, r * 2, r * 2);
                }
                using (var pen = new Pen(Theme.Ok, Dpi.F(3)))
                {
                    g.DrawEllipse(pen, c.X - r, c.Y - r, r * 2, r * 2);
                }
                Fx.Text(g, "\uE73E", Fonts.Icon(38), Theme.Ok,
                    new RectangleF(c.X - r, c.Y - r, r * 2, r * 2), StringAlignment.Center, StringAlignment.Center);
                Fx.Text(g, _cleanMessage ?? "Nie znaleziono zagrożeń", Fonts.Get(22, FontStyle.Bold), Theme.Text,
                    new RectangleF(0, c.Y + r + Dpi.F(22), Width, Dpi.F(32)), StringAlignment.Center, StringAlignment.Center);
                // An interrupted scan reports Scanned out of Scanned+Skipped, e.g. 800 and 200
                // give 800 of 1,000. Otherwise the duration is shown as minutes and seconds only.
                var msg = sum.Interrupted
                    ? string.Format("Skanowanie było przerwane — sprawdzono {0} z {1} obiektów.", sum.Scanned.ToString("N0"), (sum.Scanned + sum.Skipped).ToString("N0"))
                    : string.Format("Sprawdzono {0} obiektów w czasie {1}. Wszystko wygląda w porządku.", sum.Scanned.ToString("N0"), sum.Duration.ToString("mm\\:ss"));
                Fx.Text(g, msg, Fx.Fit(g, msg, 12, FontStyle.Regular, Width - Dpi.F(40), 10), Theme.TextDim,
                    new RectangleF(0, c.Y + r + Dpi.F(54), Width, Dpi.F(22)), StringAlignment.Center, StringAlignment.Center);
            }
            else
            {
                var x = Dpi.F(40);
                Fx.Text(g, string.Format("Wykryto zagrożenia: {0}", _list.Items.Count), Fonts.Get(21, FontStyle.Bold), Theme.Accent,
                    new RectangleF(x, Dpi.F(24), Width - x * 2, Dpi.F(30)), StringAlignment.Near, StringAlignment.Center);
                // Priority: the removal text while cleaning, then the last removal message, then
                // the interrupted-scan note, then the default instruction.
                var txt = _cleaning
                    ? "Usuwanie zagrożeń…"
                    : (_cleanMessage ?? (sum.Interrupted
                        ? string.Format("Skanowanie przerwane — sprawdzono {0} z {1} obiektów. Zaznacz zagrożenia do usunięcia.",
                            sum.Scanned.ToString("N0"), (sum.Scanned + sum.Skipped).ToString("N0"))
                        : "Zaznacz elementy, które mają zostać usunięte, a następnie kliknij „Usuń zaznaczone”."));
                // The subtitle width leaves Dpi.F(180) on the right for the select-all button
                // placed in the same band.
                var tw = Width - x * 2 - Dpi.F(180);
                Fx.Text(g, txt, Fx.Fit(g, txt, 12, FontStyle.Regular, tw, 10), Theme.TextDim,
                    new RectangleF(x, Dpi.F(56), tw, Dpi.F(32)), StringAlignment.Near, StringAlignment.Center);
            }
        }
    }
}
