using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX.Direct2D1;
using Xunit;

namespace Raumkaskade.Tests
{
    /// <summary>
    /// Drives the tool as NinjaTrader does, on a chart of 40 one-minute bars 8 px apart (bar i at
    /// X 4 + 8i) in a panel 640 px wide and 400 px high, where the grips sit at Y 359.
    /// </summary>
    public class ToolTests
    {
        private const double GripY = 359;
        /// <summary>
        /// Bars are a minute apart, so bar i's time is T0 plus i minutes.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2026, 12, 1, 9, 0, 0);
        /// <summary>
        /// Each close lies 0.8 above an even bar's open or below an odd bar's, so the price scale
        /// runs from 100 to 139.
        /// </summary>
        private readonly Bars bars = new Bars(
            Enumerable.Range(0, 40).Select(i => T0.AddMinutes(i)).ToArray(),
            Enumerable.Range(0, 40).Select(i => 100.0 + i).ToArray(),
            Enumerable.Range(0, 40).Select(i => 100.0 + i + (i % 2 == 0 ? 0.8 : -0.8)).ToArray());
        private readonly ChartWindow chart;
        private readonly AUHQ68QuantsequenzV10 tool;

        public ToolTests()
        {
            chart = new ChartWindow(bars, 400, 8);
            tool = chart.Attach(new AUHQ68QuantsequenzV10());
        }

        /// <summary>
        /// ChartWindow starts bar 0 half the 8 px spacing in, hence the 4.
        /// </summary>
        private static int X(int bar) { return 4 + 8 * bar; }

        /// <summary>
        /// The move lets the end anchor follow the pointer before the second click sets it;
        /// afterwards the tool is Moving and unselected.
        /// </summary>
        private void Place(int start, int end)
        {
            chart.MouseDown(tool, X(start), 200);
            chart.MouseMove(tool, X(end), 200);
            chart.MouseDown(tool, X(end), 200);
        }

        /// <summary>
        /// Copied because the render target reuses one Calls list and clears it on the next render.
        /// </summary>
        private List<Drawn> Render() { return chart.Render(tool, false).ToList(); }

        private static List<string> Texts(List<Drawn> calls) { return calls.Where(c => c.Call == "DrawTextLayout").Select(c => c.Text).ToList(); }

        private static List<float> LineXs(List<Drawn> calls) { return calls.Where(c => c.Call == "DrawLine").Select(c => c.X).Distinct().ToList(); }

        [Fact]
        public void NewToolGetsItsDefaultsAndTerminatedDisposesIt()
        {
            Assert.Equal("TROMMLER-RESONANZ Q6.8 | QUANTSEQUENZ V1.1", tool.Name);
            Assert.StartsWith("PELSARA / PRI", tool.Description);
            // Compared boxed, so each property must have exactly the literal's type, int or bool.
            Assert.Equal(new object[] { 3, 1, 11, 18, true, false, false, true, true, true, true, false },
                new object[] { tool.BigThreeWidth, tool.OtherWidth, tool.FontSize, tool.BottomMargin, tool.ShowLabels, tool.ShowLevelNames,
                    tool.LabelMinor, tool.LabelExtraction, tool.ShowBigThree, tool.ShowMinor, tool.ShowExtra, tool.Show127 });
            Assert.Equal(DrawingState.Building, tool.DrawingState);
            Assert.All(tool.Anchors, a => Assert.True(a.IsEditing));
            tool.SetState(State.Terminated);
            Assert.Null(tool.GetAttachedToChartBars());
        }

        [Fact]
        public void TwoClicksOnBarsPlaceTheToolAtTheNearerOfOpenAndClose()
        {
            // X(5) + 2 is slot 5.25, nearest bar 5, and one pixel below the open's Y lies nearer
            // the open than the close.
            chart.MouseDown(tool, X(5) + 2, chart.Scale.GetYByValue(bars.GetOpen(5)) + 1);
            Assert.Equal(new object[] { T0.AddMinutes(5), bars.GetOpen(5), false }, new object[] { tool.StartAnchor.Time, tool.StartAnchor.Price, tool.StartAnchor.IsEditing });
            // X(15) - 3 is slot 14.625, rounded to bar 15, while the end still follows the
            // pointer.
            chart.MouseMove(tool, X(15) - 3, 200);
            Assert.Equal(T0.AddMinutes(15), tool.EndAnchor.Time);
            // Bar 15 closes at 114.2 under its open of 115; one pixel above the close's Y still
            // picks the close.
            chart.MouseDown(tool, X(15), chart.Scale.GetYByValue(bars.GetClose(15)) - 1);
            Assert.Equal(new object[] { DrawingState.Moving, false, T0.AddMinutes(15), bars.GetClose(15) },
                new object[] { tool.DrawingState, tool.IsSelected, tool.EndAnchor.Time, tool.EndAnchor.Price });
        }

        [Fact]
        public void ClicksOffTheBarsOutsideThePanelOrPastHalfABarPlaceNothing()
        {
            // X(40) is slot 40 and X(39) + 5 slot 39.625, past half a bar; PointAt clamps both
            // anchors' times to bar 39, so only the slot shows it. Y 401 is below the panel, X -1
            // left of it.
            foreach (double[] p in new[] { new double[] { X(40), 200 }, new double[] { X(39) + 5, 200 }, new double[] { X(10), 401 }, new double[] { -1, 200 } })
            {
                chart.MouseDown(tool, p[0], p[1]);
                Assert.True(tool.StartAnchor.IsEditing);
            }
        }

        [Fact]
        public void AnEndOnOrBeforeTheStartIsRefused()
        {
            chart.MouseDown(tool, X(10), 200);
            // After the move to bar 5 the end stays on bar 10 instead of following.
            foreach (int bar in new[] { 10, 5 })
            {
                chart.MouseMove(tool, X(bar), 200);
                chart.MouseDown(tool, X(bar), 200);
                Assert.Equal(DrawingState.Building, tool.DrawingState);
                Assert.Equal(T0.AddMinutes(10), tool.EndAnchor.Time);
            }
        }

        [Fact]
        public void DraggingAGripMovesItsAnchorAndAClickAwayDeselects()
        {
            Place(5, 15);
            // Nine pixels off the end grip still grabs it.
            chart.MouseDown(tool, X(15) + 9, GripY);
            Assert.Equal(new object[] { DrawingState.Editing, true }, new object[] { tool.DrawingState, tool.IsSelected });
            chart.MouseMove(tool, X(20) + 1, 100);
            chart.MouseUp(tool, X(20) + 1, 100);
            Assert.Equal(new object[] { DrawingState.Moving, T0.AddMinutes(20), false }, new object[] { tool.DrawingState, tool.EndAnchor.Time, tool.EndAnchor.IsEditing });
            // Bar 10 lies 40 px from the nearer grip, on bar 5, so this click misses both.
            chart.MouseDown(tool, X(10), GripY);
            Assert.False(tool.IsSelected);
        }

        [Fact]
        public void AGripIsNeverDraggedOntoOrPastTheOther()
        {
            Place(5, 15);
            chart.MouseDown(tool, X(5), GripY);
            // Moves onto and past the end on bar 15 are refused outright, not clamped to bar 14.
            foreach (int bar in new[] { 15, 20 })
                chart.MouseMove(tool, X(bar), 200);
            Assert.Equal(T0.AddMinutes(5), tool.StartAnchor.Time);
            chart.MouseMove(tool, X(14), 200);
            chart.MouseUp(tool, X(14), 200);
            chart.MouseDown(tool, X(15), GripY);
            chart.MouseMove(tool, X(14), 200);
            Assert.Equal(new[] { T0.AddMinutes(14), T0.AddMinutes(15) }, tool.Anchors.Select(a => a.Time));
        }

        [Fact]
        public void ALockedToolSelectsButDoesNotDrag()
        {
            Place(5, 15);
            tool.IsLocked = true;
            chart.MouseDown(tool, X(15), GripY);
            chart.MouseMove(tool, X(20), 200);
            Assert.Equal(new object[] { DrawingState.Moving, true, T0.AddMinutes(15) }, new object[] { tool.DrawingState, tool.IsSelected, tool.EndAnchor.Time });
            Assert.Same(Cursors.No, chart.CursorAt(tool, X(15), GripY));
        }

        [Fact]
        public void CursorIsPenWhileBuildingAndResizeOverAGripOrWhileDragging()
        {
            Assert.Same(Cursors.Pen, chart.CursorAt(tool, 100, 100));
            Place(5, 15);
            // X(15) - 9 is 115, within reach of the grip at 124; X(15) - 10 is 114, just beyond,
            // and gets no cursor.
            Assert.Same(Cursors.SizeWE, chart.CursorAt(tool, X(15) - 9, GripY));
            Assert.Null(chart.CursorAt(tool, X(15) - 10, GripY));
            chart.MouseDown(tool, X(15), GripY);
            // A held grip shows the resize cursor anywhere; locking turns it to No even mid-drag.
            Assert.Same(Cursors.SizeWE, chart.CursorAt(tool, 300, 100));
            tool.IsLocked = true;
            Assert.Same(Cursors.No, chart.CursorAt(tool, 300, 100));
        }

        [Fact]
        public void SelectionPointsAreTheVisibleGrips()
        {
            Assert.Empty(tool.GetSelectionPoints(chart.Control, chart.Scale));
            chart.MouseDown(tool, X(5), 200);
            // Both coordinates are whole, so the strings do not depend on the culture.
            Assert.Equal(new[] { X(5) + "," + GripY }, tool.GetSelectionPoints(chart.Control, chart.Scale).Select(p => p.X + "," + p.Y));
            chart.MouseMove(tool, X(15), 200);
            Assert.Equal(new[] { X(5), X(15) }, tool.GetSelectionPoints(chart.Control, chart.Scale).Select(p => (int)p.X));
        }

        [Fact]
        public void RenderDrawsTheLevelsLabelsAndGripsInsideThePanelClip()
        {
            Assert.Empty(Render());
            Place(5, 15);
            List<Drawn> calls = Render();
            Assert.Equal("PushAxisAlignedClip (0, 0) (640, 400) width 0 #000000", calls.First().ToString());
            Assert.Equal("PopAxisAlignedClip", calls.Last().Call);
            // Span 10 from bar 5: offsets 0, 3, 5, 7, 10 and 11 to 20; 66% is 6.6, rounded to 7,
            // bar 12.
            Assert.Equal(new[] { 5, 8, 10, 12, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25 }.Select(b => (float)X(b)), LineXs(calls).OrderBy(x => x));
            List<Drawn> lines = calls.Where(c => c.Call == "DrawLine").ToList();
            // Span 10: the BIG THREE at offsets 11, 15 and 20, drawn last and 3 wide.
            Assert.Equal(new float[] { X(16), X(20), X(25) }, lines.Skip(lines.Count - 3).Select(l => l.X));
            Assert.Equal(new float[] { X(16), X(20), X(25) }, lines.Where(l => l.Width == 3).Select(l => l.X));
            // The 34% extraction at offset 3 is dashed: 6 px segments every 10 px.
            Assert.Equal(40, lines.Count(l => l.X == X(8) && l.Y2 - l.Y <= 6));
            Assert.Equal(new[] { "0,0%", "100,0%", "113,6%", "147,6%", "195,2%", "34,0%", "47,6%", "52,4%", "66,0%" }, Texts(calls));
            Assert.Equal(new[] { X(5) + "," + GripY, X(15) + "," + GripY }, calls.Where(c => c.Call == "FillEllipse").Select(c => c.X + "," + c.Y));
        }

        [Fact]
        public void LevelOffsetsRoundHalvesDown()
        {
            Place(2, 27);
            // Span 25: 34% is 8.5 bars, so the line lands on bar 2 + 8.
            List<float> xs = LineXs(Render());
            Assert.Contains(X(10), xs);
            Assert.DoesNotContain(X(11), xs);
        }

        [Fact]
        public void LevelsPastTheLastBarFollowTheBarSpacingOnlyOnAnEquidistantChart()
        {
            // X(58) is 468, still inside the 640 px panel, which is twice as wide as the bars
            // need.
            Place(20, 39);
            // Span 19: 202% lands 38 bars after the start, on bar 58.
            Assert.Equal(X(58), LineXs(Render()).Max());
            chart.Control.BarSpacingType = BarSpacingType.TimeBased;
            Assert.Equal(X(39), LineXs(Render()).Max());
        }

        [Fact]
        public void LineAndLabelSwitchesDecideWhatShows()
        {
            Place(5, 15);
            tool.ShowBigThree = false;
            tool.Show127 = true;
            tool.ShowExtra = false;
            tool.LabelMinor = true;
            List<Drawn> calls = Render();
            // 127.2% of span 10 is 12.72, offset 13, bar 18.
            Assert.Contains("127,2%", Texts(calls));
            // 106.8% rounds to offset 11, the bar of 113.6%, and is labelled only once LabelMinor
            // is on.
            Assert.Contains("106,8%", Texts(calls));
            Assert.DoesNotContain("113,6%", Texts(calls));
            // With these switches the 34% line at bar 8 and every 3-wide line are gone.
            Assert.DoesNotContain(X(8), LineXs(calls));
            Assert.DoesNotContain(calls, c => c.Width == 3);
            tool.ShowMinor = false;
            tool.ShowLabels = false;
            calls = Render();
            Assert.Empty(Texts(calls));
            // Left are 0%, 100% and 127.2%, at offsets 0, 10 and 13.
            Assert.Equal(new float[] { X(5), X(15), X(18) }, LineXs(calls).OrderBy(x => x));
        }

        [Fact]
        public void LabelsStackInFiveRowsAndAreDroppedOutsideThePanel()
        {
            Place(5, 15);
            List<Drawn> labels = Render().Where(c => c.Call == "DrawTextLayout").ToList();
            // The stub's text estimate makes a label at font size 11 13.2 px high and 6.6 px wide
            // per character.
            Assert.Equal(368.8f, labels.Single(c => c.Text == "100,0%").Y, 3);
            Assert.Equal(352.6f, labels.Single(c => c.Text == "113,6%").Y, 3);
            tool.ShowLevelNames = true;
            labels = Render().Where(c => c.Call == "DrawTextLayout").ToList();
            // Each label now overlaps the others, and "0,0% | ZEIT-NULL / VAKUUM" would stick out left.
            Assert.Equal(5, labels.Select(c => c.Y).Distinct().Count());
            // The 0,0% label is dropped, so the first label drawn is the 100% one.
            Assert.Equal("100,0% | ZEIT-100 / VAKUUM", labels[0].Text);
        }

        [Fact]
        public void HitTestDrawsAFullHeightBandAtEachVisibleGrip()
        {
            chart.MouseDown(tool, X(5), 200);
            // Only the start is placed, so one band: panel-high, 18 px wide, in the chart's
            // SelectionBrush colour (0, 120, 215).
            Assert.Equal(new[] { "DrawLine (44, 0) (44, 400) width 18 #0078D7" }, chart.Render(tool, true).Select(c => c.ToString()));
            chart.MouseMove(tool, X(15), 200);
            Assert.Equal(new float[] { X(5), X(15) }, chart.Render(tool, true).Where(c => c.Width == 18).Select(c => c.X));
        }
    }
}
