/*
 * Custom-painted WinForms widgets built on NeoControl: a caption/value tile with a delayed shared
 * tooltip, a scrollable list of findings with checkboxes, an animated scan button, a radar shown
 * while scanning, and a ticker of recent file lines. The animated controls each own a Timer whose
 * Tick updates float state and calls Invalidate. All drawing happens in OnPaint from those fields.
 * ScanOrb and ScanRadar take frame time from their own AnimClock, so motion speed does not depend
 * on how regularly the timer fires. ScanRadar reuses ScanOrb's static ring helpers for its outer
 * decoration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using OnlineScanner.Core;

namespace OnlineScanner.UI
{
    // ---------------------------------------------------------------
    // InfoTile - kafelek z prawdziwym (multi-line) tooltipem
    // ---------------------------------------------------------------
    public class InfoTile : NeoControl
    {
        public string Glyph = "\uEA18";
        public string Caption = "";
        public string Value = "";
        /// <summary>
        /// Color.Empty means no override; OnPaint then uses Theme.Accent for both the glyph and its
        /// tinted backing square.
        /// </summary>
        public Color GlyphColor = Color.Empty;
        public string TooltipTitle;
        public string TooltipText;
        /// <summary>
        /// Hover delay for the tooltip. It starts on mouse enter only when TooltipText is set and
        /// stops on leave. Its Tick stops it first, so it fires at most once per hover.
        /// </summary>
        private readonly Timer _tipDelay;

        public InfoTile()
        {
            Size = new Size(Dpi.S(210), Dpi.S(74));
            _tipDelay = new Timer { Interval = 400 };
            _tipDelay.Tick += delegate
            { _tipDelay.Stop(); if (!string.IsNullOrEmpty(TooltipText)) NeoToolTip.Shared.ShowFor(this, TooltipTitle, TooltipText); };
        }

        /// <summary>
        /// Call after changing TooltipTitle or TooltipText. It re-shows the tooltip only if one is
        /// already visible, the cursor is inside this tile and the text is non-empty. The cursor
        /// test matters because NeoToolTip.IsShown is shared state and may belong to another
        /// control.
        /// </summary>
        public void RefreshTooltip()
        {
            if (NeoToolTip.IsShown && ClientRectangle.Contains(PointToClient(Cursor.Position)) && !string.IsNullOrEmpty(TooltipText))
                NeoToolTip.Shared.ShowFor(this, TooltipTitle, TooltipText);
        }

        protected override void OnMouseEnter(EventArgs e) { if (!string.IsNullOrEmpty(TooltipText)) _tipDelay.Start(); base.OnMouseEnter(e); }
        /// <summary>
        /// Stopping the timer keeps a pending tooltip from popping up after the cursor has already
        /// left.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _tipDelay.Stop(); NeoToolTip.HideShared(); base.OnMouseLeave(e); }

        protected override void Dispose(bool disposing)
        {
            // Hides the shared tooltip so it does not outlive the tile; any exception from that
            // during disposal is swallowed.
            if (disposing) { _tipDelay.Dispose(); try { NeoToolTip.HideShared(); } catch { } }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Fx.Quality(g);
            // The half-pixel offset with Width-1/Height-1 keeps the 1px border stroke inside the
            // client area instead of clipping on the right and bottom.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            Fx.FillRoundedGradient(g, r, Dpi.F(12f), Theme.Alpha(Theme.PanelHi, 190), Theme.Alpha(Theme.Panel, 210), 90f);
            Fx.DrawRounded(g, r, Dpi.F(12f), Theme.StrokeSoft, 1f);

            Color gc = GlyphColor == Color.Empty ? Theme.Accent : GlyphColor;
            float iw = Dpi.F(38f);
            // The icon square is vertically centred. At scale 1 with Height 74 and iw 38, its top
            // is (74-38)/2 = 18.
            RectangleF icon = new RectangleF(Dpi.F(14f), (Height - iw) / 2f, iw, iw);
            Fx.FillRounded(g, icon, Dpi.F(10f), Theme.Alpha(gc, 28));
            Fx.Text(g, Glyph, Fonts.Icon(17f), gc, icon, StringAlignment.Center, StringAlignment.Center);

            float tx = icon.Right + Dpi.F(12f);
            // At scale 1 with Width 210: icon.Right = 14+38 = 52, tx = 64, tw = 210-64-12 = 134px
            // for the caption and value text.
            float tw = Width - tx - Dpi.F(12f);
            Fx.Text(g, Caption, Fx.Fit(g, Caption, 11.5f, FontStyle.Regular, tw, 9.5f), Theme.TextDim,
                new RectangleF(tx, Dpi.F(14f), tw, Dpi.F(18f)), StringAlignment.Near, StringAlignment.Center);
            Fx.Text(g, Value, Fx.Fit(g, Value, 15f, FontStyle.Bold, tw, 11f), Theme.Text,
                new RectangleF(tx, Dpi.F(32f), tw, Dpi.F(24f)), StringAlignment.Near, StringAlignment.Center);
        }
    }

    // ---------------------------------------------------------------
    // ThreatList - custom-drawn, scrollable, selectable findings list
    // ---------------------------------------------------------------
    public class ThreatList : NeoControl
    {
        /// <summary>
        /// Raised after a click toggles a row or after SetAll. SetItems does not raise it.
        /// </summary>
        public event EventHandler SelectionChanged;
        private int RowH { get { return Dpi.S(52); } }
        private readonly List<ScanFinding> _items = new List<ScanFinding>();
        /// <summary>
        /// _scroll is the pixel offset of the viewport from the top of the content, kept within
        /// 0..MaxScroll. _hoverRow is -1 when no row is under the cursor.
        /// </summary>
        private int _scroll, _hoverRow = -1;

        public ThreatList()
        {
            SetStyle(ControlStyles.Selectable, true);
        }

        /// <summary>
        /// Replaces the contents (null gives an empty list) and returns to the top. The findings'
        /// existing Selected flags are kept, and _hoverRow is left as is until the next mouse move.
        /// </summary>
        public void SetItems(IEnumerable<ScanFinding> items)
        {
            _items.Clear();
            if (items != null) _items.AddRange(items);
            _scroll = 0; Invalidate();
        }

        /// <summary>
        /// Returns the live list, so changes made through it are not repainted until something else
        /// invalidates.
        /// </summary>
        public IList<ScanFinding> Items { get { return _items; } }

        public int SelectedCount
        {
            // Recounted by a full walk on each read.
            get { int n = 0; foreach (ScanFinding f in _items) if (f.Selected) n++; return n; }
        }

        public void SetAll(bool value)
        {
            foreach (ScanFinding f in _items) f.Selected = value;
            Invalidate();
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Content height minus viewport height, floored at 0. For example, 10 rows × 52 = 520 with
        /// Height 300 gives 220; it is 0 when every row fits.
        /// </summary>
        private int MaxScroll { get { return Math.Max(0, _items.Count * RowH - Height); } }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Wheel delta is positive when rolling up, so subtracting moves toward the top. A
            // standard 120 notch scrolls 60px, clamped to 0..MaxScroll.
            _scroll = Math.Max(0, Math.Min(MaxScroll, _scroll - e.Delta / 2));
            Invalidate(); base.OnMouseWheel(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Converts the viewport y into a content row. For example, e.Y 30 with _scroll 60 and
            // RowH 52 gives 90/52 = row 1.
            int row = (e.Y + _scroll) / RowH;
            if (row >= _items.Count) row = -1;
            // Repaints only when the hovered row actually changes, not on every mouse move.
            if (row != _hoverRow) { _hoverRow = row; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hoverRow = -1; Invalidate(); base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            int row = (e.Y + _scroll) / RowH;
            // Clicks in the empty area below the last row yield an index ≥ Count and are ignored.
            if (row >= 0 && row < _items.Count)
            {
                _items[row].Selected = !_items[row].Selected;
                Invalidate();
                if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Fx.Quality(g);
            int first = Math.Max(0, _scroll / RowH);
            // Paints only visible rows; last may be a partially visible row. With _scroll 60,
            // Height 300 and RowH 52: first = 1, last = min(Count-1, 6). For an empty list last is
            // -1, so the loop does not run.
            int last = Math.Min(_items.Count - 1, (_scroll + Height) / RowH);
            for (int i = first; i <= last; i++)
            {
                ScanFinding f = _items[i];
                float y = i * RowH - _scroll;
                // Each row is inset 3px top and bottom and stops 10px short of the right edge,
                // leaving the column where the scrollbar thumb is drawn at Width-5.
                RectangleF row = new RectangleF(0, y + Dpi.F(3f), Width - Dpi.F(10f), RowH - Dpi.F(6f));
                bool hot = i == _hoverRow;
                Color bg = hot ? Theme.Alpha(Theme.PanelHi, 220) : Theme.Alpha(Theme.Panel, 160);
                Fx.FillRounded(g, row, Dpi.F(10f), bg);
                Fx.DrawRounded(g, row, Dpi.F(10f), hot ? Theme.Mix(Theme.Stroke, Theme.Accent, 0.5f) : Theme.StrokeSoft, 1f);

                // Infected findings use the accent colour; every other verdict uses Theme.Warn,
                // for the stripe and the threat name alike.
                Color sev = f.Verdict == Verdict.Infected ? Theme.Accent : Theme.Warn;
                // A 3px-wide rounded stripe on the row's left edge, 8px short of the top and
                // bottom.
                using (GraphicsPath p = Fx.Rounded(new RectangleF(row.X + Dpi.F(1f), row.Y + Dpi.F(8f), Dpi.F(3f), row.Height - Dpi.F(16f)), Dpi.F(2f)))
                using (SolidBrush b = new SolidBrush(sev)) g.FillPath(b, p);

                float box = Dpi.F(18f);
                RectangleF cb = new RectangleF(row.X + Dpi.F(16f), row.Y + (row.Height - box) / 2f, box, box);
                Fx.FillRounded(g, cb, Dpi.F(5f), f.Selected ? Theme.Accent : Theme.Alpha(Color.Black, 90));
                Fx.DrawRounded(g, cb, Dpi.F(5f), f.Selected ? Theme.Accent : Theme.Stroke, 1f);
                if (f.Selected) Fx.Text(g, "\uE73E", Fonts.Icon(10.5f), Color.White, cb, StringAlignment.Center, StringAlignment.Center);

                float tx = cb.Right + Dpi.F(14f);
                float tw = row.Width - tx - Dpi.F(16f);
                Fx.Text(g, f.ThreatName, Fonts.Get(13f, FontStyle.Bold), sev,
                    new RectangleF(tx, row.Y + Dpi.F(5f), tw, Dpi.F(19f)), StringAlignment.Near, StringAlignment.Center);
                Fx.TextPath(g, f.Path, Fonts.Get(11f, FontStyle.Regular), Theme.TextDim,
                    new RectangleF(tx, row.Y + Dpi.F(24f), tw, Dpi.F(17f)), StringAlignment.Near, StringAlignment.Center);
            }
            if (MaxScroll > 0)
            {
                // Thumb length is proportional to viewport/content, with a 30px minimum. For
                // example, 300 × 300 / 520 ≈ 173.
                float bar = Height, thumb = Math.Max(Dpi.F(30f), bar * Height / (_items.Count * RowH));
                // Maps _scroll 0..MaxScroll onto 0..(bar - thumb). With _scroll 110 of 220, the
                // thumb top is (300-173) × 0.5 ≈ 63.5. MaxScroll > 0 guards this division.
                float ty = (bar - thumb) * _scroll / MaxScroll;
                Fx.FillRounded(g, new RectangleF(Width - Dpi.F(5f), ty, Dpi.F(4f), thumb), Dpi.F(2f), Theme.Alpha(Theme.Accent, 150));
            }
        }
    }

    // ---------------------------------------------------------------
    // ScanOrb - animirana scorba Skanuj (ozdobne pierscienie w tle)
    // ---------------------------------------------------------------
    internal sealed class AnimClock
    {
        /// <summary>
        /// Starts timing at construction; Seconds is the time elapsed since then.
        /// </summary>
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        private double _last;
        public float Seconds { get { return (float)_sw.Elapsed.TotalSeconds; } }
        /// <summary>
        /// Returns the seconds since the previous Delta call, or since construction on the first
        /// call. Because each call moves _last, only one consumer should call it per clock. The
        /// result is clamped to 0..0.12 s, so easing and rotation take one bounded step after a
        /// stall rather than jumping.
        /// </summary>
        public float Delta()
        {
            double t = _sw.Elapsed.TotalSeconds;
            float d = (float)(t - _last);
            _last = t;
            if (d < 0) d = 0;
            if (d > 0.12f) d = 0.12f; // clamp after stalls
            return d;
        }
    }

    public class ScanOrb : NeoControl
    {
        public string Line1 = "SKANUJ";
        public string Line2 = "MOJ KOMPUTER";
        private readonly Timer _anim;
        /// <summary>
        /// _t is the clock time in seconds. _hot and _press are eased 0..1 values that chase the
        /// booleans _over and _down.
        /// </summary>
        private float _t, _hot, _press;
        private bool _over, _down;
        private readonly AnimClock _clock = new AnimClock();

        public ScanOrb()
        {
            Cursor = Cursors.Hand;
            Size = new Size(Dpi.S(330), Dpi.S(330));
            // The 30 ms timer runs from construction until disposal, whether or not the mouse is
            // over the control.
            _anim = new Timer { Interval = 30 };
            _anim.Tick += delegate
            {
                float dt = _clock.Delta(); _t = _clock.Seconds;
                // Exponential easing toward 1 or 0. At dt 0.03 each tick closes 24% of the
                // remaining gap. Min(1, ...) prevents overshoot on a large dt.
                _hot += ((_over ? 1f : 0f) - _hot) * Math.Min(1f, dt * 8f);
                // Press eases faster: 60% per tick at dt 0.03. At the clamped dt of 0.12 the
                // factor hits 1, so it snaps.
                _press += ((_down ? 1f : 0f) - _press) * Math.Min(1f, dt * 20f);
                Invalidate();
            };
            _anim.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _anim.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnMouseEnter(EventArgs e) { _over = true; base.OnMouseEnter(e); }
        /// <summary>
        /// Clears _down too, so the orb does not stay pressed if the button is released outside the
        /// control.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _over = false; _down = false; base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _down = true; base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Fx.Quality(g);
            PointF c = new PointF(Width / 2f, Height / 2f);
            // The radius is 0.615 of half the smaller side, up to 2% larger on hover and 2%
            // smaller when pressed. At 330px square it is 165 × 0.615 ≈ 101.5.
            float R = Math.Min(Width, Height) / 2f * 0.615f * (1f + _hot * 0.02f - _press * 0.02f);
            // Oscillates between 0 and 1 with a period of 2π/1.6 ≈ 3.9 s.
            float pulse = 0.5f + 0.5f * (float)Math.Sin(_t * 1.6);

            // soft corona glow
            Fx.RadialGlow(g, c, R * (1.42f + 0.05f * pulse), Theme.Accent, (int)(40 + 46 * _hot + 18 * pulse));

            // 3 expanding pulse rings, staggered
            for (int i = 0; i < 3; i++)
            {
                // Each ring's phase cycles 0..1 every 1/0.38 ≈ 2.6 s. The i/3 offsets keep the
                // three rings a third of a cycle apart.
                float life = (_t * 0.38f + i / 3f) % 1f;
                float rr = R * (1.02f + life * 0.48f);
                // A ring grows from 1.02R to 1.5R while its alpha falls to zero. Its starting
                // alpha ranges from 52 (idle) to 112 (fully hovered).
                int a = (int)((1f - life) * (52 + 60 * _hot));
                if (a > 1) using (Pen pn = new Pen(Theme.Alpha(Theme.Accent, a), Dpi.F(1.6f))) g.DrawEllipse(pn, c.X - rr, c.Y - rr, rr * 2, rr * 2);
            }

            // mechanical outer rings
            DrawTickRing(g, c, R * 1.10f, _t * 14f, 72, Theme.Alpha(Theme.Accent, 90));
            // The tick ring turns clockwise at 14°/s while the arc segments turn the other way at
            // 26°/s.
            DrawArcSegments(g, c, R * 1.02f, -_t * 26f, Theme.Alpha(Theme.Secondary, 130), Dpi.F(2.2f));

            // the orb body
            using (GraphicsPath gp = new GraphicsPath())
            {
                gp.AddEllipse(c.X - R, c.Y - R, R * 2, R * 2);
                using (PathGradientBrush brush = new PathGradientBrush(gp))
                {
                    // Raising the gradient centre by 0.35R puts the lighter highlight in the upper
                    // part of the orb.
                    brush.CenterPoint = new PointF(c.X, c.Y - R * 0.35f);
                    brush.CenterColor = Theme.Mix(Theme.Accent, Color.White, 0.22f + _hot * 0.12f);
                    brush.SurroundColors = new[] { Theme.Mix(Theme.AccentDark, Color.Black, 0.25f) };
                    g.FillPath(brush, gp);
                }
                using (Pen rim = new Pen(Theme.Alpha(Color.White, 60 + (int)(70 * _hot)), Dpi.F(1.4f))) g.DrawPath(rim, gp);
            }
            using (Pen inner = new Pen(Theme.Alpha(Color.Black, 70), Dpi.F(1f)))
                g.DrawEllipse(inner, c.X - R * 0.86f, c.Y - R * 0.86f, R * 1.72f, R * 1.72f);

            // radar glyph inside the orb
            float gs = R * 0.52f;
            // The glyph box sits in the upper half: its top is at c.Y - 0.6R and it is 0.52R high,
            // above the two label lines that start just below centre.
            RectangleF glyphR = new RectangleF(c.X - gs / 2f, c.Y - R * 0.60f, gs, gs);
            Fx.Text(g, "\uEA18", Fonts.Icon(gs * 0.78f / Dpi.Scale), Theme.Alpha(Color.White, 235),
                glyphR, StringAlignment.Center, StringAlignment.Center);

            // label
            Fx.Text(g, Line1, Fonts.Get(19f, FontStyle.Bold), Color.White,
                new RectangleF(c.X - R, c.Y + R * 0.02f, R * 2, Dpi.F(26f)), StringAlignment.Center, StringAlignment.Center);
            Fx.Text(g, Line2, Fonts.Get(13.5f, FontStyle.Bold), Theme.Alpha(Color.White, 220),
                new RectangleF(c.X - R, c.Y + R * 0.28f, R * 2, Dpi.F(22f)), StringAlignment.Center, StringAlignment.Center);
        }

        /// <summary>
        /// Draws ticks radial lines starting at radius, spaced 360/ticks degrees apart and offset
        /// by rotation. Every sixth tick is twice as long. With 72 ticks they are 5° apart and the
        /// long ones fall every 30°.
        /// </summary>
        internal static void DrawTickRing(Graphics g, PointF c, float radius, float rotation, int ticks, Color color)
        {
            using (Pen p = new Pen(color, Dpi.F(1.4f)))
                for (int i = 0; i < ticks; i++)
                {
                    double a = (rotation + i * 360.0 / ticks) * Math.PI / 180.0;
                    float len = (i % 6 == 0) ? Dpi.F(8f) : Dpi.F(4f);
                    float x1 = c.X + (float)Math.Cos(a) * radius, y1 = c.Y + (float)Math.Sin(a) * radius;
                    float x2 = c.X + (float)Math.Cos(a) * (radius + len), y2 = c.Y + (float)Math.Sin(a) * (radius + len);
                    g.DrawLine(p, x1, y1, x2, y2);
                }
        }

        /// <summary>
        /// Draws three 54° arcs, 120° apart, beginning at rotation degrees. GDI+ measures angles
        /// clockwise from the positive x axis.
        /// </summary>
        internal static void DrawArcSegments(Graphics g, PointF c, float radius, float rotation, Color color, float width)
        {
            using (Pen p = new Pen(color, width))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                RectangleF rr = new RectangleF(c.X - radius, c.Y - radius, radius * 2, radius * 2);
                for (int i = 0; i < 3; i++) g.DrawArc(p, rr, rotation + i * 120f, 54f);
            }
        }
    }

    // ---------------------------------------------------------------
    // ScanRadar - podczas skanu: radar z obrotowa wiazka, blipami i
    // licznikiem przeskanowanych plikow
    // ---------------------------------------------------------------
    public class ScanRadar : NeoControl
    {
        private readonly Timer _anim;
        private readonly List<Blip> _blips = new List<Blip>();
        private readonly Random _rnd = new Random();
        private readonly AnimClock _clock = new AnimClock();
        /// <summary>
        /// _sweep is the needle angle in degrees, kept in 0..360. _alertPulse is set to 1 by a
        /// threat ping and decays toward 0.
        /// </summary>
        private float _sweep, _t, _alertPulse;
        /// <summary>
        /// Set by the owner and read only in OnPaint; the next timer tick's Invalidate shows new
        /// values.
        /// </summary>
        public int Scanned, Total, Found;
        /// <summary>
        /// Freezes only the needle. Blips still fade, the alert pulse decays and the outer rings
        /// keep turning.
        /// </summary>
        public bool Paused;

        /// <summary>
        /// Angle is in radians, Radius is a fraction of the scope radius, and Life counts down to
        /// removal.
        /// </summary>
        private sealed class Blip { public float Angle, Radius, Life; public bool Threat; }

        public ScanRadar()
        {
            Size = new Size(Dpi.S(300), Dpi.S(300));
            _anim = new Timer { Interval = 30 };
            _anim.Tick += delegate { Step(); };
            _anim.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _anim.Dispose();
            base.Dispose(disposing);
        }

        private void Step()
        {
            float dt = _clock.Delta(); _t = _clock.Seconds;
            // At 130°/s a full turn takes about 2.8 s.
            if (!Paused) _sweep = (_sweep + 130f * dt) % 360f;
            // Frame-rate-independent decay: 12% of the pulse remains after one second, whatever
            // the tick rate.
            _alertPulse *= (float)Math.Pow(0.12, dt);
            // Walks backwards so that RemoveAt does not shift an unvisited blip into the current
            // index.
            for (int i = _blips.Count - 1; i >= 0; i--)
            {
                // Life drops 0.55 per second, so a normal blip (1.0) lasts about 1.8 s and a
                // threat blip (1.6) about 2.9 s.
                _blips[i].Life -= dt * 0.55f;
                if (_blips[i].Life <= 0) _blips.RemoveAt(i);
            }
            Invalidate();
        }

        public void Ping(bool threat)
        {
            // Next's upper bound is exclusive, so the blip lands within -6..+6° of the needle.
            double a = (_sweep + (_rnd.Next(-6, 7))) * Math.PI / 180.0;
            // Radius is drawn from 0.22..0.94 of R, which keeps blips off the centre counter
            // disc's edge and inside the scope.
            _blips.Add(new Blip { Angle = (float)a, Radius = 0.22f + (float)_rnd.NextDouble() * 0.72f, Life = threat ? 1.6f : 1f, Threat = threat });
            if (threat) _alertPulse = 1f;
            // Blips are appended in time order, so past 90 the 30 oldest are dropped in one step.
            if (_blips.Count > 90) _blips.RemoveRange(0, 30);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Fx.Quality(g);
            PointF c = new PointF(Width / 2f, Height / 2f);
            // The 18px margin leaves room for the tick ring at R+4 and the arc segments at R+13.
            float R = Math.Min(Width, Height) / 2f - Dpi.F(18f);

            // Glow alpha idles at 28 and reaches 98 right after a threat ping.
            Fx.RadialGlow(g, c, R * 1.35f, Theme.Mix(Theme.Accent, Color.FromArgb(32, 96, 255), 0.25f), 28 + (int)(70 * _alertPulse));

            // scope
            using (GraphicsPath gp = new GraphicsPath())
            {
                gp.AddEllipse(c.X - R, c.Y - R, R * 2, R * 2);
                using (PathGradientBrush brush = new PathGradientBrush(gp))
                {
                    brush.CenterPoint = c;
                    brush.CenterColor = Color.FromArgb(255, 13, 19, 29);
                    brush.SurroundColors = new[] { Color.FromArgb(255, 7, 10, 17) };
                    g.FillPath(brush, gp);
                }
            }
            using (Pen grid = new Pen(Theme.Alpha(Theme.Accent, 46), Dpi.F(1f)))
            {
                for (int i = 1; i <= 4; i++)
                {
                    float rr = R * i / 4f;
                    g.DrawEllipse(grid, c.X - rr, c.Y - rr, rr * 2, rr * 2);
                }
                g.DrawLine(grid, c.X - R, c.Y, c.X + R, c.Y);
                g.DrawLine(grid, c.X, c.Y - R, c.X, c.Y + R);
            }

            // sweep beam: angular fade behind the needle
            RectangleF fade = new RectangleF(c.X - R, c.Y - R, R * 2, R * 2);
            const int steps = 56;
            for (int i = 0; i < steps; i++)
            {
                // The trail covers 118° behind the needle in 56 wedges, with alpha falling
                // linearly from 62. Each wedge is widened by 0.3° on both sides to hide seams
                // between neighbours.
                float a1 = _sweep - 118f * i / steps;
                float al = 62f * (1f - i / (float)steps);
                if (al < 1) continue;
                using (SolidBrush b = new SolidBrush(Theme.Alpha(Theme.Accent, (int)al)))
                    g.FillPie(b, fade.X, fade.Y, fade.Width, fade.Height, a1 - 118f / steps - 0.3f, 118f / steps + 0.6f);
            }
            double rad = _sweep * Math.PI / 180.0;
            using (Pen needle = new Pen(Theme.Mix(Theme.Accent, Color.White, 0.55f), Dpi.F(1.8f)))
                g.DrawLine(needle, c.X, c.Y, c.X + (float)Math.Cos(rad) * R, c.Y + (float)Math.Sin(rad) * R);

            // blips
            foreach (Blip bp in _blips)
            {
                // Threat blips start at Life 1.6 but are drawn with life capped at 1, so they stay
                // at full strength for about the first 1.1 s before fading.
                float life = Math.Min(1f, bp.Life);
                float bx = c.X + (float)Math.Cos(bp.Angle) * R * bp.Radius;
                float by = c.Y + (float)Math.Sin(bp.Angle) * R * bp.Radius;
                Color col = bp.Threat ? Color.FromArgb(255, 77, 77) : Theme.Mix(Theme.Accent, Color.White, 0.5f);
                // The dot shrinks to 60% of its base size as life reaches 0.
                float bw = Dpi.F(bp.Threat ? 5f : 2.6f) * (0.6f + life * 0.4f);
                if (bp.Threat)
                {
                    // The threat ring expands from 0.3 × 16px at life 1 to 1.3 × 16px at life 0
                    // while fading out.
                    float ring = Dpi.F(16f) * (1.3f - life);
                    using (Pen pr = new Pen(Theme.Alpha(col, (int)(150 * life)), Dpi.F(1.4f)))
                        g.DrawEllipse(pr, bx - ring, by - ring, ring * 2, ring * 2);
                }
                using (SolidBrush b = new SolidBrush(Theme.Alpha(col, (int)(230 * life))))
                    g.FillEllipse(b, bx - bw, by - bw, bw * 2, bw * 2);
            }

            // outer rings and counter box in the middle
            ScanOrb.DrawTickRing(g, c, R + Dpi.F(4f), _t * 8f, 90, Theme.Alpha(Theme.Accent, 70));
            ScanOrb.DrawArcSegments(g, c, R + Dpi.F(13f), -_t * 22f, Theme.Alpha(Theme.Secondary, 120), Dpi.F(2f));

            float boxR = R * 0.46f;
            using (GraphicsPath gp = new GraphicsPath())
            {
                gp.AddEllipse(c.X - boxR, c.Y - boxR, boxR * 2, boxR * 2);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(225, 11, 16, 24))) g.FillPath(b, gp);
                using (Pen pn = new Pen(Theme.Alpha(Theme.Accent, 110), Dpi.F(1.2f))) g.DrawPath(pn, gp);
            }
            Fx.Text(g, Scanned.ToString("N0"), Fonts.Get(30f, FontStyle.Bold), Color.White,
                new RectangleF(c.X - boxR, c.Y - boxR * 0.72f, boxR * 2, Dpi.F(38f)), StringAlignment.Center, StringAlignment.Center);
            // The total line stays blank until Total is positive; the found line below it stays
            // blank until Found is positive.
            Fx.Text(g, Total > 0 ? "/ " + Total.ToString("N0") : "", Fonts.Get(12f), Theme.TextDim,
                new RectangleF(c.X - boxR, c.Y + boxR * 0.02f, boxR * 2, Dpi.F(20f)), StringAlignment.Center, StringAlignment.Center);
            Fx.Text(g, Found > 0 ? Found.ToString("N0") + " !" : "", Fonts.Get(13f, FontStyle.Bold), Color.FromArgb(255, 90, 90),
                new RectangleF(c.X - boxR, c.Y + boxR * 0.40f, boxR * 2, Dpi.F(20f)), StringAlignment.Center, StringAlignment.Center);
        }
    }

    // ---------------------------------------------------------------
    // FileTicker - plynnie przewijana lista "aktualnie skanowanego pliku"
    // ---------------------------------------------------------------
    public class FileTicker : NeoControl
    {
        /// <summary>
        /// Holds up to nine of the most recent distinct lines, oldest first.
        /// </summary>
        private readonly LinkedList<string> _lines = new LinkedList<string>();
        private readonly Timer _anim;
        private float _offset;

        public FileTicker()
        {
            Height = Dpi.S(140);
            _anim = new Timer { Interval = 40 };
            // Each 40 ms tick removes 18% of the offset. A fresh 20px offset falls to about 2.7px
            // after ten ticks, sliding the lines up into place.
            _anim.Tick += delegate { _offset *= 0.82f; Invalidate(); };
            _anim.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _anim.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Ignores null or empty lines and immediate repeats. It does not invalidate, so the change
        /// appears on the next timer tick.
        /// </summary>
        public void Push(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            if (_lines.Count > 0 && _lines.Last.Value == line) return;
            _lines.AddLast(line);
            while (_lines.Count > 9) _lines.RemoveFirst();
            // Every line is pushed down by one line height, so the whole list glides up as _offset
            // decays.
            _offset = Dpi.F(20f);
        }

        public void Clear() { _lines.Clear(); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Fx.Quality(g);
            float lh = Dpi.F(20f);
            int idx = 0, total = _lines.Count;
            foreach (string line in _lines)
            {
                // The newest line is bottom-aligned at Height - lh + _offset, and older lines
                // stack above it one lh apart.
                float y = Height - (total - idx) * lh + _offset;
                idx++;
                if (y < -lh || y > Height) continue;
                float depth = (y + lh) / Height; // 0 top .. 1 bottom
                // Alpha grows quadratically with depth. With Height 140 and lh 20, a line at y 0
                // gets about 34 and one at y 120 gets 230.
                int a = (int)(30 + 200 * Math.Min(1f, depth * depth));
                // idx has already been incremented, so idx == total marks the newest line, which
                // gets the full text colour.
                Color c = Theme.Alpha(idx == total ? Theme.Text : Theme.TextDim, a);
                Fx.TextPath(g, line, Fonts.Get(11.5f), c,
                    new RectangleF(0, y, Width, lh), StringAlignment.Near, StringAlignment.Center);
            }
        }
    }
}
