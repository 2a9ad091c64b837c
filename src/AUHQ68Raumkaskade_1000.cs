/*
 * Draws a two-anchor time tool on a chart: vertical lines at fixed per-mille fractions of the bar
 * count between a start bar and an end bar, including points past the end. The mouse handlers
 * build and later edit the anchors through SnapTimeAnchor, which only accepts a cursor sitting on
 * a real bar, and IsLater, which keeps the end strictly after the start. OnRender resolves both
 * anchors back to bar indexes, turns each fraction into a bar offset with Offset, maps that to a
 * pixel X through XAt, and then draws lines, stacked labels and grip handles. The anchors and
 * editingAnchor are the state shared between mouse events and rendering.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SharpDX.DirectWrite;
using SharpDX.Direct2D1;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.NinjaScript.DrawingTools
{
    public class TrendLevel : PriceLevel { public TrendLevel() { } }

    /// <summary>
    /// Goes through three drawing states. Building places the start anchor and then the end anchor.
    /// Moving is the idle placed state, where a click on a grip selects it. Editing drags one grip
    /// until the mouse is released.
    /// </summary>
    public class AUHQ68QuantsequenzV10 : DrawingTool
    {
        public AUHQ68QuantsequenzV10() {}

        /// <summary>
        /// Level positions in thousandths of the start-to-end span, so 1000 is the end anchor and
        /// 1272 lies 27.2% of the span past it. Index i here pairs with Names[i] and with the index
        /// checks in Big, Extra, Visible, Label and Hue, so reordering entries changes every one of
        /// those.
        /// </summary>
        private static readonly int[] Q =
        {
            0, 340, 476, 524, 660, 1000, 1068, 1136, 1204, 1272, 1340, 1408, 1476,
            1544, 1612, 1680, 1748, 1816, 1884, 1952, 2020
        };

        /// <summary>
        /// Parallel to Q by index. This text is appended to a label only when ShowLevelNames is on.
        /// </summary>
        private static readonly string[] Names =
        {
            "ZEIT-NULL / VAKUUM",
            "EXTRAKTION-DRITTEL",
            "EXTRAKTION-MITTEL",
            "EXTRAKTION-MITTEL",
            "EXTRAKTION-DRITTEL",
            "ZEIT-100 / VAKUUM",
            "QUANT-TRIGGER",
            "TROMMLER-RESONANZ",
            "HITZE",
            "PRI-TT-STOP",
            "MAGENTA-ULTRA-STOP",
            "VIOLETT-TOT-STOP",
            "Q7-MAXIMAL-EXTENSION",
            "THEO-A",
            "THEO-B",
            "THEO-C",
            "THEO-D",
            "THEO-E",
            "THEO-F",
            "THEO-G-CLIMAX-FELD",
            "THEO-H"
        };

        /// <summary>
        /// Holds the grip being dragged, set in OnMouseDown and cleared in OnMouseUp. It is null
        /// whenever no drag is running.
        /// </summary>
        private ChartAnchor editingAnchor;
        /// <summary>
        /// Maximum horizontal pixel distance from a grip's X for a click to grab it. The vertical
        /// position is not checked beyond the panel bounds.
        /// </summary>
        private const double GrabRadius = 9.0;

        [Display(Name = "Start 0%", GroupName = "03 | Zeitanker", Order = 0)]
        public ChartAnchor StartAnchor { get; set; }

        [Display(Name = "Ende 100%", GroupName = "03 | Zeitanker", Order = 1)]
        public ChartAnchor EndAnchor { get; set; }

        /// <summary>
        /// Both anchors are always returned, even while the end is still being placed.
        /// </summary>
        public override IEnumerable<ChartAnchor> Anchors { get { return new[] { StartAnchor, EndAnchor }; } }

        public override object Icon { get { return Gui.Tools.Icons.DrawVertLineTool; } }

        public override bool SupportsAlerts { get { return false; } }

        /// <summary>
        /// The range attributes limit the property grid; OnRender still clamps line widths to 1..10
        /// on its own.
        /// </summary>
        [Range(1,10), Display(Name="BIG THREE - Linienstärke", GroupName="01 | Darstellung", Order=0)]
        public int BigThreeWidth { get; set; }
        [Range(1,10), Display(Name="Übrige Quantlinien - Linienstärke", GroupName="01 | Darstellung", Order=1)]
        public int OtherWidth { get; set; }
        [Range(8,24), Display(Name="Schriftgröße", GroupName="01 | Darstellung", Order=2)]
        public int FontSize { get; set; }
        [Range(0,100), Display(Name="Float-Abstand von unten (Pixel)", GroupName="01 | Darstellung", Order=3)]
        public int BottomMargin { get; set; }
        [Display(Name="Prozentbeschriftung", GroupName="01 | Darstellung", Order=4)]
        public bool ShowLabels { get; set; }
        [Display(Name="Liniennamen anzeigen", GroupName="01 | Darstellung", Order=5)]
        public bool ShowLevelNames { get; set; }
        [Display(Name="Nebenlinien beschriften", GroupName="01 | Darstellung", Order=6)]
        public bool LabelMinor { get; set; }
        [Display(Name="Extraktionen beschriften", GroupName="01 | Darstellung", Order=7)]
        public bool LabelExtraction { get; set; }

        [Display(Name="BIG THREE",GroupName="02 | Quantlinien",Order=0)]
        public bool ShowBigThree { get; set; }
        [Display(Name="Nebenlinien",GroupName="02 | Quantlinien",Order=1)]
        public bool ShowMinor { get; set; }
        [Display(Name="Extraktionen 34 / 47,6 / 52,4 / 66",GroupName="02 | Quantlinien",Order=2)]
        public bool ShowExtra { get; set; }
        [Display(Name="127,2% PRI-TT-STOP",GroupName="02 | Quantlinien",Order=3)]
        public bool Show127 { get; set; }

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "TROMMLER-RESONANZ Q6.8 | QUANTSEQUENZ V1.1";
                Description = "PELSARA / PRI - Kerzenbasierter Zeitmesser mit zwei verschiebbaren Zeitankern. Keine Alarme oder Handelsautomatik.";
                IgnoresSnapping = true;
                // A new instance starts in Building with both anchors editing, so the first click
                // goes to the start-anchor branch of OnMouseDown.
                DrawingState = DrawingState.Building;
                StartAnchor = new ChartAnchor { DrawingTool = this, DisplayName = "0%", IsEditing = true, IsBrowsable = false };
                EndAnchor = new ChartAnchor { DrawingTool = this, DisplayName = "100%", IsEditing = true, IsBrowsable = false };
                BigThreeWidth=3; OtherWidth=1; FontSize=11; BottomMargin=18; ShowLabels=true; ShowLevelNames=false; LabelMinor=false; LabelExtraction=true; ShowBigThree=true; ShowMinor=true; ShowExtra=true; Show127=false;
            }
            else if (State == State.Terminated) Dispose();
        }

        /// <summary>
        /// Used in DrawLabel so percentages print with a decimal comma, for example 127,2%.
        /// </summary>
        private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

        /// <summary>
        /// Converts the WPF mouse position into device pixels, because the callers compare it with
        /// panel bounds and bar X positions. Returns false when the control is not attached to a
        /// presentation source or when the result is not a finite number.
        /// </summary>
        private static bool TryMousePoint(ChartControl cc, out Point point)
        {
            point = new Point();
            System.Windows.PresentationSource presentation = cc.PresentationSource;
            if (presentation == null || presentation.CompositionTarget == null)
                return false;
            point = presentation.CompositionTarget.TransformToDevice.Transform(Mouse.GetPosition(cc));
            return !double.IsNaN(point.X) && !double.IsInfinity(point.X)
                && !double.IsNaN(point.Y) && !double.IsInfinity(point.Y);
        }

        // Snaps a time anchor to the bar nearest the cursor; the price is the bar's open or close, whichever is closer.
        private bool SnapTimeAnchor(ChartControl cc, ChartPanel panel, ChartScale scale, ChartAnchor source, ChartAnchor target)
        {
            ChartBars cb = GetAttachedToChartBars();
            // At least two bars are required so that a neighbor bar always exists for the
            // bar-width estimate below.
            if (cb == null || cb.Bars == null || cb.Bars.Count < 2)
                return false;
            Point m;
            if (!TryMousePoint(cc, out m))
                return false;
            if (m.X < panel.X || m.X > panel.X + panel.W || m.Y < panel.Y || m.Y > panel.Y + panel.H)
                return false;

            int count = cb.Bars.Count;
            int raw = cb.GetBarIdxByX(cc, (int)Math.Round(m.X));
            if (raw < 0 || raw >= count)
                return false;

            int center = raw;
            double best = Math.Abs(m.X - cc.GetXByBarIndex(cb, raw));
            // Looks at up to two bars on each side of the index hit at the cursor X and keeps the
            // bar whose X is closest to it. On a tie the lower index wins.
            for (int i = Math.Max(0, raw - 2); i <= Math.Min(count - 1, raw + 2); i++)
            {
                double d = Math.Abs(m.X - cc.GetXByBarIndex(cb, i));
                if (d < best || (d == best && i < center))
                { best = d; center = i; }
            }

            int centerX = cc.GetXByBarIndex(cb, center);
            // The neighbor is on the cursor's side of the chosen bar. At either end of the series
            // it falls back to the only adjacent bar, so half the bar spacing can always be
            // measured.
            int neighbor = m.X < centerX ? Math.Max(0, center - 1) : Math.Min(count - 1, center + 1);
            if (neighbor == center)
                neighbor = center == 0 ? 1 : center - 1;
            double barW = Math.Max(0.5, Math.Abs(cc.GetXByBarIndex(cb, neighbor) - centerX) * 0.5);
            // Rejects clicks in empty space. With bars 8 px apart, barW is 4, so a cursor 5 px
            // from the nearest bar (more than 4.5) snaps to nothing.
            if (best > barW + 0.5)
                return false;

            double barOpen = cb.Bars.GetOpen(center), barClose = cb.Bars.GetClose(center);
            if (double.IsNaN(barOpen) || double.IsInfinity(barOpen) || double.IsNaN(barClose) || double.IsInfinity(barClose))
                return false;
            double committedPrice = Math.Abs(m.Y - scale.GetYByValue(barOpen)) < Math.Abs(m.Y - scale.GetYByValue(barClose)) ? barOpen : barClose;

            // Copies the source anchor first so the values not set below come from it. Time, slot
            // and price are then overwritten with the snapped bar's values.
            source.CopyDataValues(target);
            target.Time = cb.GetTimeByBarIdx(cc, center);
            target.SlotIndex = cc.GetSlotIndexByX(centerX);
            target.Price = committedPrice;
            return true;
        }

        /// <summary>
        /// Maps an anchor back to a bar index, or returns -1. The round-trip check rejects any
        /// index whose bar time differs from the anchor's time, so only anchors sitting exactly on
        /// an existing bar resolve.
        /// </summary>
        private int ResolveIndex(ChartControl cc, ChartBars cb, ChartAnchor anchor)
        {
            if (cb == null || cb.Bars == null || anchor == null)
                return -1;
            int index = cb.GetBarIdxByTime(cc, anchor.Time);
            if (index < 0 || index >= cb.Bars.Count || cb.GetTimeByBarIdx(cc, index) != anchor.Time)
                return -1;
            return index;
        }

        /// <summary>
        /// True only when both anchors resolve and the second lies at a strictly greater bar index.
        /// Equal bars or an unresolved anchor give false.
        /// </summary>
        private bool IsLater(ChartControl cc, ChartAnchor first, ChartAnchor second)
        {
            ChartBars cb = GetAttachedToChartBars();
            int f = ResolveIndex(cc, cb, first), s = ResolveIndex(cc, cb, second);
            return f >= 0 && s > f;
        }

        private Point TimeGrip(ChartControl cc, ChartPanel panel, ChartAnchor anchor)
        {
            ChartBars cb = GetAttachedToChartBars();
            int index = ResolveIndex(cc, cb, anchor);
            double x = index < 0 ? double.NaN : XAt(cc, cb, index);
            // Places the grip above the label band at the bottom of the panel, but never higher
            // than 5 px below the panel top. With panel.Y 0, H 400, BottomMargin 18 and FontSize
            // 11, y is 400 - 18 - 11 - 12 = 359.
            double y = Math.Max(panel.Y + 5, panel.Y + panel.H - Math.Max(2, BottomMargin) - Math.Max(8, Math.Min(24, FontSize)) - 12);
            return new Point(x, y);
        }

        private static bool GripVisible(Point p, ChartPanel panel)
        { return !double.IsNaN(p.X) && !double.IsInfinity(p.X) && p.X >= panel.X && p.X <= panel.X + panel.W; }

        /// <summary>
        /// Only horizontal distance to each visible grip counts. When both grips are within
        /// GrabRadius, the closer one wins, and on a tie it is the start anchor.
        /// </summary>
        private ChartAnchor HitAnchor(ChartControl cc, ChartPanel panel, ChartScale scale, Point p)
        {
            if (StartAnchor == null || EndAnchor == null || DrawingState == DrawingState.Building || p.Y < panel.Y || p.Y > panel.Y + panel.H)
                return null;
            Point start = TimeGrip(cc, panel, StartAnchor), end = TimeGrip(cc, panel, EndAnchor);
            double dStart = GripVisible(start, panel) ? Math.Abs(p.X - start.X) : double.PositiveInfinity;
            double dEnd = GripVisible(end, panel) ? Math.Abs(p.X - end.X) : double.PositiveInfinity;
            if (Math.Min(dStart, dEnd) > GrabRadius)
                return null;
            return dStart <= dEnd ? StartAnchor : EndAnchor;
        }

        public override Cursor GetCursor(ChartControl cc, ChartPanel panel, ChartScale scale, Point p)
        {
            if (DrawingState == DrawingState.Building) return Cursors.Pen;
            // While dragging, the resize cursor stays on even when the pointer leaves the grip.
            if (DrawingState == DrawingState.Editing) return IsLocked ? Cursors.No : Cursors.SizeWE;
            return HitAnchor(cc, panel, scale, p) != null ? (IsLocked ? Cursors.No : Cursors.SizeWE) : null;
        }

        public override Point[] GetSelectionPoints(ChartControl cc, ChartScale scale)
        {
            // Returns nothing until the first anchor is placed. During Building the end point is
            // included only after it has moved to a bar strictly later than the start.
            if (StartAnchor == null || EndAnchor == null || (StartAnchor.IsEditing && DrawingState == DrawingState.Building))
                return new Point[0];
            ChartPanel panel = cc.ChartPanels[scale.PanelIndex];
            List<Point> points = new List<Point>();
            Point start = TimeGrip(cc, panel, StartAnchor), end = TimeGrip(cc, panel, EndAnchor);
            if (GripVisible(start, panel)) points.Add(start);
            if (GripVisible(end, panel) && (DrawingState != DrawingState.Building || IsLater(cc, StartAnchor, EndAnchor))) points.Add(end);
            return points.ToArray();
        }

        public override void OnMouseDown(ChartControl cc, ChartPanel panel, ChartScale scale, ChartAnchor dataPoint)
        {
            if (DrawingState == DrawingState.Building)
            {
                // First click: snaps the start anchor and seeds the end anchor with the same
                // values. The end then follows the cursor in OnMouseMove. A click off any bar is
                // ignored, and the tool stays in this step.
                if (StartAnchor.IsEditing)
                {
                    if (!SnapTimeAnchor(cc, panel, scale, dataPoint, StartAnchor))
                        return;
                    StartAnchor.IsEditing = false;
                    StartAnchor.CopyDataValues(EndAnchor);
                    EndAnchor.IsEditing = true;
                }
                else if (EndAnchor.IsEditing)
                {
                    // Snaps into a temporary anchor so that a rejected position never overwrites
                    // the end anchor. The second click only completes the tool when it lands on a
                    // bar after the start.
                    ChartAnchor trial = new ChartAnchor { DrawingTool = this };
                    if (!SnapTimeAnchor(cc, panel, scale, dataPoint, trial) || !IsLater(cc, StartAnchor, trial))
                        return;
                    trial.CopyDataValues(EndAnchor);
                    EndAnchor.IsEditing = false;
                    DrawingState = DrawingState.Moving;
                    IsSelected = false;
                }
                ForceRefresh();
                return;
            }
            if (DrawingState != DrawingState.Moving)
                return;

            Point m;
            if (!TryMousePoint(cc, out m))
                return;
            // In Moving state, a click away from both grips deselects the tool. On a locked tool,
            // a click on a grip selects it without starting a drag.
            editingAnchor = HitAnchor(cc, panel, scale, m);
            if (editingAnchor == null)
            { IsSelected = false; return; }
            IsSelected = true;
            if (IsLocked) { editingAnchor = null; return; }
            editingAnchor.IsEditing = true;
            DrawingState = DrawingState.Editing;
        }

        public override void OnMouseMove(ChartControl cc, ChartPanel panel, ChartScale scale, ChartAnchor dataPoint)
        {
            // Live preview of the end anchor while building. Positions that fail to snap, or that
            // are not after the start, leave the end where it last was.
            if (DrawingState == DrawingState.Building && !StartAnchor.IsEditing && EndAnchor.IsEditing)
            {
                ChartAnchor trial = new ChartAnchor { DrawingTool = this };
                if (SnapTimeAnchor(cc, panel, scale, dataPoint, trial) && IsLater(cc, StartAnchor, trial))
                    trial.CopyDataValues(EndAnchor);
            }
            else if (DrawingState == DrawingState.Editing && !IsLocked && editingAnchor != null)
            {
                ChartAnchor trial = new ChartAnchor { DrawingTool = this };
                ChartAnchor other = editingAnchor == StartAnchor ? EndAnchor : StartAnchor;
                // Keeps the order while dragging. The start must stay strictly before the end and
                // the end strictly after the start, so a grip cannot cross or meet the other one.
                if (SnapTimeAnchor(cc, panel, scale, dataPoint, trial) &&
                    (editingAnchor == StartAnchor ? IsLater(cc, trial, other) : IsLater(cc, other, trial)))
                    trial.CopyDataValues(editingAnchor);
            }
            else return;
            // Redraws only when one of the two branches above ran.
            ForceRefresh();
        }

        public override void OnMouseUp(ChartControl cc, ChartPanel panel, ChartScale scale, ChartAnchor dataPoint)
        {
            // Ends a drag: the grip stops editing and the tool returns to the placed Moving state.
            if (DrawingState != DrawingState.Editing) return;
            if (editingAnchor != null) editingAnchor.IsEditing = false;
            editingAnchor = null;
            DrawingState = DrawingState.Moving;
            ForceRefresh();
        }

        /// <summary>
        /// Converts a per-mille level into a whole bar offset, rounding to nearest with exact
        /// halves rounding down. For span 10 and q 1272, (12720 + 499) / 1000 = 13. For span 25 and
        /// q 340, 8999 / 1000 = 8, not 9. The multiply is done in long so a large span times q
        /// cannot overflow int.
        /// </summary>
        private static long Offset(int span, int q) { return (span * (long)q + 499L) / 1000L; }
        /// <summary>
        /// Indexes 7, 12 and 19 are the BIG THREE levels, at Q values 1136, 1476 and 1952.
        /// </summary>
        private static bool Big(int i) { return i == 7 || i == 12 || i == 19; }
        /// <summary>
        /// Indexes 1 to 4 are the extraction levels (340, 476, 524, 660). They are drawn dashed and
        /// their labels are switched by LabelExtraction.
        /// </summary>
        private static bool Extra(int i) { return i >= 1 && i <= 4; }
        private bool Visible(int i)
        {
            // The 0% and 100% anchor levels are always visible. Index 9 (127.2%) is checked before
            // Big so that Show127 alone controls it.
            if (i==0 || i==5) return true;
            if (Extra(i)) return ShowExtra;
            if (i == 9) return Show127;
            if (Big(i)) return ShowBigThree;
            return ShowMinor;
        }
        private bool Label(int i)
        {
            if (!ShowLabels) return false;
            // The anchor levels, the BIG THREE and the 127.2% level always get a label whenever
            // ShowLabels is on. Every other level follows its own group switch.
            if (i == 0 || i == 5) return true;
            if (Big(i) || i == 9) return true;
            return Extra(i) ? LabelExtraction : LabelMinor;
        }
        private static SharpDX.Color Hue(int i)
        {
            switch (i) {
                case 6: return new SharpDX.Color(41, 98, 255, 255);
                case 7: case 19: return new SharpDX.Color(0, 255, 0, 255);
                case 8: return new SharpDX.Color(255, 152, 0, 255);
                case 9: case 16: return new SharpDX.Color(255, 23, 68, 255);
                case 10: return new SharpDX.Color(213, 0, 249, 255);
                case 11: return new SharpDX.Color(124, 77, 255, 255);
                case 12: return new SharpDX.Color(0, 229, 255, 255);
                default: return new SharpDX.Color(160, 160, 160, 255);
            }
        }
        // Beyond the last bar the X position is continued with the visible bar spacing.
        private double XAt(ChartControl cc, ChartBars cb, long index)
        {
            int last = cb.Bars.Count - 1;
            if (index < 0 || last < 1)
                return double.NaN;
            if (index <= last)
                return cc.GetXByBarIndex(cb, (int)index);
            if (cc.BarSpacingType != BarSpacingType.Equidistant)
                return double.NaN;
            int firstVisible = Math.Max(0, Math.Min(last, cb.FromIndex));
            int lastVisible = Math.Max(firstVisible, Math.Min(last, cb.ToIndex));
            if (lastVisible <= firstVisible)
                return double.NaN;
            double step = ((double)cc.GetXByBarIndex(cb, lastVisible) - cc.GetXByBarIndex(cb, firstVisible)) / (lastVisible - firstVisible);
            return step > 0 ? cc.GetXByBarIndex(cb, lastVisible) + (index - lastVisible) * step : double.NaN;
        }

        private void DrawHandle(System.Windows.Point p, SharpDX.Direct2D1.Brush brush, float radius)
        {
            RenderTarget.FillEllipse(new Ellipse(new SharpDX.Vector2((float)p.X, (float)p.Y), radius, radius), brush);
        }

        private void DrawVertical(float x, float top, float bottom, SharpDX.Direct2D1.SolidColorBrush brush, float width, bool dashed)
        {
            if (!dashed) { RenderTarget.DrawLine(new SharpDX.Vector2(x, top), new SharpDX.Vector2(x, bottom), brush, width); return; }
            // Dashed lines are 6 px segments with 4 px gaps, and the last segment is cut off at
            // the bottom edge.
            for (float y = top; y < bottom; y += 10f)
                RenderTarget.DrawLine(new SharpDX.Vector2(x, y), new SharpDX.Vector2(x, Math.Min(y + 6f, bottom)), brush, width);
        }

        /// <summary>
        /// Centers the label on the line and drops it if it would stick out of the panel sideways.
        /// It then tries up to five rows upward from the bottom margin, each h + 3 px higher, and
        /// takes the first row whose padded box touches no label already placed. If every row is
        /// taken or would rise above the panel top, the label is skipped.
        /// </summary>
        private void DrawLabel(int i, float x, ChartPanel panel, TextFormat format, List<SharpDX.RectangleF> occupied)
        {
            string text = (Q[i] / 10.0).ToString("0.0", De) + "%"; if (ShowLevelNames) text += " | " + Names[i];
            using (TextLayout layout = new TextLayout(Core.Globals.DirectWriteFactory, text, format, 2000f, 80f))
            using (SharpDX.Direct2D1.SolidColorBrush textBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, Hue(i)))
            using (SharpDX.Direct2D1.SolidColorBrush boxBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, SharpDX.Color.Black))
            {
                float w = layout.Metrics.WidthIncludingTrailingWhitespace, h = layout.Metrics.Height;
                float left = x - w / 2f;
                if (left < panel.X || left + w > panel.X + panel.W) return;
                for (int slot = 0; slot < 5; slot++)
                {
                    float top = panel.Y + panel.H - Math.Max(2, BottomMargin) - h - slot * (h + 3f);
                    if (top < panel.Y) return;
                    SharpDX.RectangleF rect = new SharpDX.RectangleF(left - 2f, top - 1f, w + 4f, h + 2f);
                    bool overlap = false;
                    foreach (SharpDX.RectangleF used in occupied)
                        if (rect.Left < used.Right && rect.Right > used.Left && rect.Top < used.Bottom && rect.Bottom > used.Top) { overlap = true; break; }
                    if (overlap) continue;
                    RenderTarget.FillRectangle(rect, boxBrush);
                    RenderTarget.DrawTextLayout(new SharpDX.Vector2(left, top), layout, textBrush);
                    // Records the box so that labels drawn later in the same render avoid it.
                    occupied.Add(rect);
                    return;
                }
            }
        }

        public override void OnRender(ChartControl cc, ChartScale chartScale)
        {
            if (RenderTarget == null || StartAnchor == null || EndAnchor == null || (DrawingState == DrawingState.Building && StartAnchor.IsEditing)) return;
            ChartPanel panel = cc.ChartPanels[chartScale.PanelIndex];
            ChartBars cb = GetAttachedToChartBars();
            int start = ResolveIndex(cc, cb, StartAnchor), end = ResolveIndex(cc, cb, EndAnchor);
            if (start < 0) return;
            // During hit testing, each visible grip is drawn as a full-height band 18 px wide so
            // the chart can detect clicks near it. The end band appears only when the end resolves
            // after the start.
            if (IsInHitTest)
            {
                Point startGrip = TimeGrip(cc, panel, StartAnchor), endGrip = TimeGrip(cc, panel, EndAnchor);
                if (GripVisible(startGrip, panel)) RenderTarget.DrawLine(new SharpDX.Vector2((float)startGrip.X, panel.Y), new SharpDX.Vector2((float)startGrip.X, panel.Y + panel.H), cc.SelectionBrush, 18f);
                if (end > start && GripVisible(endGrip, panel)) RenderTarget.DrawLine(new SharpDX.Vector2((float)endGrip.X, panel.Y), new SharpDX.Vector2((float)endGrip.X, panel.Y + panel.H), cc.SelectionBrush, 18f);
                return;
            }
            // Clips all drawing to the panel. The finally block pops the clip even if drawing
            // throws.
            RenderTarget.PushAxisAlignedClip(new SharpDX.RectangleF(panel.X, panel.Y, panel.W, panel.H), SharpDX.Direct2D1.AntialiasMode.Aliased);
            try
            {
                using (TextFormat format = new TextFormat(Core.Globals.DirectWriteFactory, "Arial", Math.Max(8, Math.Min(24, FontSize))))
                {
                    format.WordWrapping = WordWrapping.NoWrap;
                    Dictionary<int, float> x = new Dictionary<int, float>();
                    // When the end is not after the start, only the 0% line is placed. Levels
                    // whose X is NaN, infinite or outside the panel are left out of x entirely, so
                    // neither their lines nor their labels are drawn.
                    for (int i = 0; i < Q.Length; i++) if (Visible(i) && (end > start || i == 0)) {
                        // The offset is measured from the start bar, so the 100% level lands on
                        // the end bar and higher levels extend past it through XAt.
                        long o = start + Offset(Math.Max(0, end - start), Q[i]);
                        double px = XAt(cc, cb, o);
                        if (!double.IsNaN(px) && !double.IsInfinity(px) && px >= panel.X && px <= panel.X + panel.W)
                            x[i] = (float)px;
                    }
                    // Minor lines are drawn in pass 0 and the BIG THREE in pass 1, so the BIG
                    // THREE are painted on top wherever lines overlap.
                    for (int pass = 0; pass < 2; pass++)
                        for (int i = 0; i < Q.Length; i++) {
                            float px;
                            if (!x.TryGetValue(i, out px) || (Big(i) != (pass == 1))) continue;
                            using (SharpDX.Direct2D1.SolidColorBrush b = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, Hue(i)))
                                DrawVertical(px, panel.Y, panel.Y + panel.H, b, Math.Max(1, Math.Min(10, Big(i) ? BigThreeWidth : OtherWidth)), Extra(i));
                        }
                    List<SharpDX.RectangleF> occupied = new List<SharpDX.RectangleF>();
                    // The order sets label priority: the anchors and the BIG THREE claim the
                    // lowest free rows first, and the remaining levels stack above them or are
                    // dropped.
                    int[] labelOrder = { 0, 5, 7, 12, 19, 1, 2, 3, 4, 6, 8, 9, 10, 11, 13, 14, 15, 16, 17, 18, 20 };
                    foreach (int i in labelOrder) { float px; if (Label(i) && x.TryGetValue(i, out px)) DrawLabel(i, px, panel, format, occupied); }
                    using (SharpDX.Direct2D1.SolidColorBrush handle = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(190,190,190,255)))
                    using (SharpDX.Direct2D1.SolidColorBrush background = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, SharpDX.Color.Black))
                    {
                        // Each visible grip is drawn as a black filled circle with a gray outline.
                        // The end grip is drawn only once the end resolves after the start.
                        Point startGrip = TimeGrip(cc, panel, StartAnchor), endGrip = TimeGrip(cc, panel, EndAnchor);
                        if (GripVisible(startGrip, panel)) { DrawHandle(startGrip, background, 4f); RenderTarget.DrawEllipse(new Ellipse(new SharpDX.Vector2((float)startGrip.X, (float)startGrip.Y), 4f, 4f), handle, 1.2f); }
                        if (end > start && GripVisible(endGrip, panel)) { DrawHandle(endGrip, background, 4f); RenderTarget.DrawEllipse(new Ellipse(new SharpDX.Vector2((float)endGrip.X, (float)endGrip.Y), 4f, 4f), handle, 1.2f); }
                    }
                }
            }
            finally { RenderTarget.PopAxisAlignedClip(); }
        }
    }
}
