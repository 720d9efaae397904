/*
 * Builds the home page, where a full or folder scan starts and three tiles show signature base
 * version, scanner version and last scan. Clicking the orb opens CollectPage with no collector
 * list, so the default collectors are used. StartFolderScan asks for a folder and opens
 * CollectPage with a single FolderCollector. On each entry OnEntered starts the BasesVersion fetch
 * and fills the tiles. BasesVersion.Completed is passed to the UI thread through BeginInvoke and
 * refreshes the bases tile, and Dispose removes that handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using OnlineScanner.Core;

namespace OnlineScanner.UI
{
    public class HomePage : PageBase
    {
        private readonly ScanOrb _orb = new ScanOrb();
        private readonly InfoTile _tBases = new InfoTile();
        private readonly InfoTile _tEngine = new InfoTile();
        private readonly InfoTile _tLast = new InfoTile();

        public HomePage()
        {
            _orb.Line1 = "SKANUJ";
            _orb.Line2 = "MÓJ KOMPUTER";
            // The parameterless CollectPage passes null collectors, which CollectPage replaces
            // with ArtifactHarvester.DefaultCollectors().
            _orb.Click += (s, e) => Shell.Navigate(new CollectPage());
            Controls.Add(_orb);

            _tBases.Glyph = "\uE753"; _tBases.Caption = "Bazy sygnatur"; _tBases.TooltipTitle = "Wersja baz sygnatur";
            // Dispose removes this handler again, so a page that is gone is no longer called back.
            BasesVersion.Completed += OnBasesCompleted;
            _tEngine.Glyph = "\uE964"; _tEngine.Caption = "Wersja skanera";

            _tLast.Glyph = "\uE823"; _tLast.Caption = "Ostatnie skanowanie";

            foreach (var t in new[] { _tBases, _tEngine, _tLast })
            {
                Controls.Add(t);
            }
        }

        /// <summary>
        /// Shows one of three states: a fetched version with a Polish long-form tooltip, "checking"
        /// while the fetch is unfinished, or, once finished without a version, Session.BasesDate,
        /// shown as "-" when it is DateTime.MinValue.
        /// </summary>
        private void RefreshBases()
        {
            if (BasesVersion.Version.HasValue)
            {
                var d = BasesVersion.Version.Value;
                // The tile value uses the invariant culture, so it keeps the same yyyy-MM-dd form
                // under any system locale.
                _tBases.Value = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                _tBases.TooltipText = d.ToString("d MMMM yyyy, 'godz.' HH:mm:ss",
                    CultureInfo.GetCultureInfo("pl-PL"));
            }
            else if (!BasesVersion.Finished)
            {
                _tBases.Value = "sprawdzanie…";
                _tBases.TooltipText = "Trwa sprawdzanie wersji baz na serwerach aktualizacji…";
            }
            else
            {
                _tBases.Value = Session.BasesDate == DateTime.MinValue
                    ? "-"
                    : Session.BasesDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                _tBases.TooltipText = "Nie udało się pobrać informacji o wersji baz z serwerów aktualizacji.";
            }
            // The tile gets new values and tooltip text, so it is repainted and its tooltip
            // reloaded.
            _tBases.Invalidate();
            _tBases.RefreshTooltip();
        }

        /// <summary>
        /// Completed may be raised off the UI thread, so RefreshBases is queued with BeginInvoke.
        /// BeginInvoke needs a window handle, which is why IsHandleCreated is checked first.
        /// </summary>
        private void OnBasesCompleted(object sender, EventArgs e)
        {
            try
            {
                if (!IsDisposed && IsHandleCreated)
                {
                    BeginInvoke(new Action(RefreshBases));
                }
            }
            catch (InvalidOperationException)
            {
                // Okno zniknęło między sprawdzeniem a wywołaniem.
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                BasesVersion.Completed -= OnBasesCompleted;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Cancelling the dialog, or picking an empty or no longer existing path, returns without
        /// starting anything.
        /// </summary>
        public void StartFolderScan()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Wybierz folder do przeskanowania";
                dlg.ShowNewFolderButton = false;
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK)
                {
                    return;
                }
                if (string.IsNullOrEmpty(dlg.SelectedPath) || !Directory.Exists(dlg.SelectedPath))
                {
                    return;
                }
                Logger.Info("Skanowanie folderu: " + dlg.SelectedPath);
                // The chosen folder is the only collector, so CollectPage harvests just that
                // folder instead of the defaults.
                Shell.Navigate(new CollectPage(new List<IArtifactCollector> { new FolderCollector(dlg.SelectedPath) }));
            }
        }

        public override void OnEntered()
        {
            // The fetch is started on every entry, and RefreshBases then shows at once whichever
            // of its three states applies.
            BasesVersion.StartFetch();
            RefreshBases();
            _tEngine.Value = Session.PackageVersion;
            // Only the time of the last scan is shown, plus the object count with N0 grouping in
            // the current culture, e.g. 12345 becomes "12,345" under English settings.
            _tLast.Value = Session.LastScan.HasValue
                ? Session.LastScan.Value.ToString("HH:mm") + "  (" + Session.LastScanned.ToString("N0") + ")"
                : "jeszcze nie skanowano";
            if (Shell != null)
            {
                Shell.SetStatus("Skaner online nie zastępuje ochrony czasu rzeczywistego.");
            }
        }

        protected override void OnResize(EventArgs e)
        {
            // The orb side is Height minus Dpi.S(230), clamped to between Dpi.S(180) and
            // Dpi.S(268).
            var orbSize = Height - Dpi.S(230);
            if (orbSize > Dpi.S(268)) { orbSize = Dpi.S(268); }
            if (orbSize < Dpi.S(180)) { orbSize = Dpi.S(180); }
            _orb.Size = new Size(orbSize, orbSize);
            _orb.Location = new Point((Width - orbSize) / 2, Dpi.S(100));

            var tw = Dpi.S(244);
            var th = Dpi.S(70);
            var gap = Dpi.S(14);
            // The row is three tile widths plus two gaps, centred. With Dpi.S leaving values
            // unchanged that is 3×244+2×14 = 760, so a width of 900 gives x = 70.
            var total = tw * 3 + gap * 2;
            var x = (Width - total) / 2;
            // The tiles sit Dpi.S(26) above the bottom edge, below the orb, which starts at
            // Dpi.S(100).
            var y = Height - th - Dpi.S(26);
            _tBases.Bounds = new Rectangle(x, y, tw, th);
            _tEngine.Bounds = new Rectangle(x + tw + gap, y, tw, th);
            _tLast.Bounds = new Rectangle(x + (tw + gap) * 2, y, tw, th);
            base.OnResize(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Fx.Quality(g);
            Fx.Text(g, "Sprawdź, czy Twój komputer jest bezpieczny", Fonts.Get(22, FontStyle.Bold), Theme.Text,
                new RectangleF(0, Dpi.F(24), Width, Dpi.F(30)), StringAlignment.Center, StringAlignment.Center);
            using (var sf = new StringFormat { Alignment = StringAlignment.Center })
            using (var dim = new SolidBrush(Theme.TextDim))
            {
                // The text box starts at 14% of the width and spans 72%, so both side margins are
                // 14% and the centred text wraps inside them.
                g.DrawString(
                    "Skaner sprawdzi procesy, pliki pobrane, zadania systemowe, autostart " +
                    "i dodatki przeglądarek — bez instalowania pełnego pakietu.",
                    Fonts.Get(12), dim, new RectangleF(Width * 0.14f, Dpi.F(56), Width * 0.72f, Dpi.F(42)), sf);
            }
        }
    }
}
