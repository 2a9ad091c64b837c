/*
 * Stand-in for the NinjaTrader 8 host, which has no package and does not run here: the drawing-tool
 * base and its anchors, the bars, and a chart over them (control, panel, price scale) with the few
 * members a drawing tool calls. ChartWindow does what NinjaTrader does when it opens a chart: it lays
 * the bars out, attaches a tool to them and hands it the mouse and a render target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SharpDX.Direct2D1;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Terminated }
}

namespace NinjaTrader.NinjaScript.DrawingTools
{
    public enum DrawingState { Building, Editing, Moving }

    public class PriceLevel { public PriceLevel() { } }

    public class ChartAnchor
    {
        public DrawingTool DrawingTool { get; set; }
        public string DisplayName { get; set; }
        public bool IsEditing { get; set; }
        public bool IsBrowsable { get; set; }
        public DateTime Time { get; set; }
        public double SlotIndex { get; set; }
        public double Price { get; set; }

        /// <summary>
        /// Copies the data values (time, slot and price) onto the target, leaving its other settings.
        /// </summary>
        public void CopyDataValues(ChartAnchor target)
        { target.Time = Time; target.SlotIndex = SlotIndex; target.Price = Price; }
    }

    public abstract class DrawingTool : IDisposable
    {
        internal ChartBars AttachedTo;

        public string Name { get; set; }
        public string Description { get; set; }
        public State State { get; private set; }
        public bool IgnoresSnapping { get; set; }
        public DrawingState DrawingState { get; set; }
        public bool IsLocked { get; set; }
        public bool IsSelected { get; set; }
        public bool IsInHitTest { get; set; }
        public RenderTarget RenderTarget { get; set; }
        public abstract IEnumerable<ChartAnchor> Anchors { get; }
        public abstract object Icon { get; }
        public abstract bool SupportsAlerts { get; }

        /// <summary>
        /// The host's way to move the tool to a new state; the tool answers in OnStateChange.
        /// </summary>
        public void SetState(State state) { State = state; OnStateChange(); }

        public ChartBars GetAttachedToChartBars() { return AttachedTo; }

        // The stand-in chart draws only when it is asked to, so a request to redraw has nothing to wake.
        public void ForceRefresh() { }

        /// <summary>
        /// Releases what the host handed the tool: its bars and its render target.
        /// </summary>
        public void Dispose() { AttachedTo = null; RenderTarget = null; }

        public abstract Cursor GetCursor(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, Point point);
        public abstract Point[] GetSelectionPoints(ChartControl chartControl, ChartScale chartScale);
        public abstract void OnMouseDown(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, ChartAnchor dataPoint);
        public abstract void OnMouseMove(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, ChartAnchor dataPoint);
        public abstract void OnMouseUp(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, ChartAnchor dataPoint);
        public abstract void OnRender(ChartControl chartControl, ChartScale chartScale);
        protected abstract void OnStateChange();
    }
}

namespace NinjaTrader.Data
{
    public class Bars
    {
        internal readonly DateTime[] Times;
        private readonly double[] opens, closes;

        public Bars(DateTime[] times, double[] opens, double[] closes)
        { Times = times; this.opens = opens; this.closes = closes; }

        public int Count { get { return Times.Length; } }
        public double GetOpen(int index) { return opens[index]; }
        public double GetClose(int index) { return closes[index]; }
    }
}

namespace NinjaTrader.Gui.Chart
{
    public enum BarSpacingType { Equidistant, TimeBased }

    public class ChartPanel
    {
        public int X { get; internal set; }
        public int Y { get; internal set; }
        public int W { get; internal set; }
        public int H { get; internal set; }
    }

    public class ChartScale
    {
        internal ChartPanel Panel;
        internal double Min, Max;

        public int PanelIndex { get; internal set; }

        /// <summary>
        /// Price to Y: the highest price at the panel's top, the lowest at its bottom.
        /// </summary>
        public int GetYByValue(double value) { return Panel.Y + (int)Math.Round((Max - value) / (Max - Min) * Panel.H); }

        internal double GetValueByY(double y) { return Max - (y - Panel.Y) / Panel.H * (Max - Min); }
    }

    public class ChartBars
    {
        public Bars Bars { get; internal set; }
        public int FromIndex { get; internal set; }
        public int ToIndex { get; internal set; }

        /// <summary>
        /// The bar nearest to x, counted on past either end of the series.
        /// </summary>
        public int GetBarIdxByX(ChartControl chartControl, int x)
        { return (int)Math.Round(chartControl.GetSlotIndexByX(x), MidpointRounding.AwayFromZero); }

        public DateTime GetTimeByBarIdx(ChartControl chartControl, int barIndex) { return Bars.Times[barIndex]; }

        /// <summary>
        /// The first bar at or after the time, or Count when the time lies past the last bar.
        /// </summary>
        public int GetBarIdxByTime(ChartControl chartControl, DateTime time)
        { int i = Array.BinarySearch(Bars.Times, time); return i >= 0 ? i : ~i; }
    }

    public class ChartControl : IInputElement
    {
        // X of bar 0 and the pixels between two bars.
        internal int FirstX, Spacing;

        public ChartPanel[] ChartPanels { get; internal set; }
        public BarSpacingType BarSpacingType { get; set; }
        public Brush SelectionBrush { get; } = new SolidColorBrush(null, new SharpDX.Color(0, 120, 215, 255));
        public PresentationSource PresentationSource { get; } = new PresentationSource { CompositionTarget = new CompositionTarget { TransformToDevice = Matrix.Identity } };

        /// <summary>
        /// X of any bar index, also before the first and past the last bar.
        /// </summary>
        public int GetXByBarIndex(ChartBars chartBars, int barIndex) { return FirstX + barIndex * Spacing; }

        public double GetSlotIndexByX(int x) { return (x - FirstX) / (double)Spacing; }
    }

    /// <summary>
    /// A chart over the given bars: one panel as high as given, a price scale over the bars' opens
    /// and closes, bars spacing px apart and all visible from half a spacing in, with as much room
    /// right of the last bar as the bars take, at 96 dpi. It hands an attached tool the mouse, its
    /// render target and its chart objects as the chart window does.
    /// </summary>
    public class ChartWindow
    {
        public readonly ChartControl Control = new ChartControl();
        public readonly ChartPanel Panel;
        public readonly ChartScale Scale;
        public readonly ChartBars ChartBars;
        public readonly RenderTarget Target = new RenderTarget();

        public ChartWindow(Bars bars, int height, int spacing)
        {
            ChartBars = new ChartBars { Bars = bars, FromIndex = 0, ToIndex = bars.Count - 1 };
            Panel = new ChartPanel { X = 0, Y = 0, W = 2 * spacing * bars.Count, H = height };
            Control.ChartPanels = new[] { Panel };
            Control.FirstX = spacing / 2;
            Control.Spacing = spacing;
            IEnumerable<double> prices = Enumerable.Range(0, bars.Count).SelectMany(i => new[] { bars.GetOpen(i), bars.GetClose(i) });
            Scale = new ChartScale { PanelIndex = 0, Panel = Panel, Min = prices.Min(), Max = prices.Max() };
        }

        /// <summary>
        /// Sets the new tool's defaults, as NinjaTrader does when it creates one, and attaches it to the bars.
        /// </summary>
        public T Attach<T>(T tool) where T : DrawingTool
        {
            tool.SetState(State.SetDefaults);
            tool.AttachedTo = ChartBars;
            return tool;
        }

        /// <summary>
        /// Puts the pointer at the device pixel (x, y) and returns the data point under it: the
        /// nearest bar's time, the slot at x and the price at y.
        /// </summary>
        public ChartAnchor PointAt(double x, double y)
        {
            Matrix toDevice = Control.PresentationSource.CompositionTarget.TransformToDevice;
            toDevice.Invert();
            Mouse.Position = toDevice.Transform(new Point(x, y));
            int pixel = (int)Math.Round(x);
            int bar = Math.Max(0, Math.Min(ChartBars.Bars.Count - 1, ChartBars.GetBarIdxByX(Control, pixel)));
            return new ChartAnchor { Time = ChartBars.GetTimeByBarIdx(Control, bar), SlotIndex = Control.GetSlotIndexByX(pixel), Price = Scale.GetValueByY(y) };
        }

        public void MouseDown(DrawingTool tool, double x, double y) { tool.OnMouseDown(Control, Panel, Scale, PointAt(x, y)); }
        public void MouseMove(DrawingTool tool, double x, double y) { tool.OnMouseMove(Control, Panel, Scale, PointAt(x, y)); }
        public void MouseUp(DrawingTool tool, double x, double y) { tool.OnMouseUp(Control, Panel, Scale, PointAt(x, y)); }

        public Cursor CursorAt(DrawingTool tool, double x, double y)
        { PointAt(x, y); return tool.GetCursor(Control, Panel, Scale, new Point(x, y)); }

        /// <summary>
        /// Has the tool draw into the recording render target, in a hit test or a plain render,
        /// and returns the calls it made.
        /// </summary>
        public List<Drawn> Render(DrawingTool tool, bool hitTest)
        {
            Target.Calls.Clear();
            tool.RenderTarget = Target;
            tool.IsInHitTest = hitTest;
            tool.OnRender(Control, Scale);
            tool.IsInHitTest = false;
            return Target.Calls;
        }
    }
}

namespace NinjaTrader.Gui.Tools
{
    public static class Icons
    {
        // The icon's name stands in for its picture.
        public static object DrawVertLineTool { get { return "DrawVertLineTool"; } }
    }
}

namespace NinjaTrader.Core
{
    public static class Globals
    {
        public static readonly SharpDX.DirectWrite.Factory DirectWriteFactory = new SharpDX.DirectWrite.Factory();
    }
}
