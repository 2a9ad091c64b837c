/*
 * Does NinjaTrader's part for the drawing tool: loads bars from the CSV file named on the command
 * line, has the host stand-in open a chart over them, creates the tool and attaches it, then plays
 * the actions read from standard input, one a line, and prints the tool's state after each.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX.Direct2D1;

namespace Raumkaskade.Example
{
    public static class Program
    {
        /// <summary>
        /// Parsing and printing use the invariant culture, so CSV prices and commands take '.' as
        /// decimal point on any machine.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static void Main(string[] args)
        {
            // The file has a header line, then one bar a line: time,open,close.
            string[][] rows = File.ReadLines(args[0]).Skip(1).Select(l => l.Split(',')).ToArray();
            // Column 0 is the bar time, 1 the open, 2 the close; a malformed row throws here,
            // outside the loop's catch, and ends the program.
            Bars bars = new Bars(rows.Select(r => DateTime.Parse(r[0], Inv)).ToArray(),
                rows.Select(r => double.Parse(r[1], Inv)).ToArray(), rows.Select(r => double.Parse(r[2], Inv)).ToArray());
            // Bars 8 px apart in a 400 px panel put bar i at X 4 + 8i, so 'down 44 200' clicks bar
            // 5.
            ChartWindow chart = new ChartWindow(bars, 400, 8);
            AUHQ68QuantsequenzV10 tool = chart.Attach(new AUHQ68QuantsequenzV10());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // An empty line gives no words and reaches Act's last throw; the four caught types
                // print the usage and skip the state line, any other exception ends the program.
                try { Act(chart, tool, line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is ArgumentException || e is OverflowException)
                {
                    Console.WriteLine("usage: down|move|up|cursor X Y | points | render | hittest | set NAME VALUE");
                    continue;
                }
                // An anchor still at the default time is unplaced and prints '-'.
                Console.WriteLine(tool.DrawingState + (tool.IsSelected ? ", selected" : ", not selected") + string.Concat(tool.Anchors.Select(a =>
                    ", " + a.DisplayName + (a.IsEditing ? " (editing) " : " ") + (a.Time == default(DateTime) ? "-" : a.Time.ToString("yyyy-MM-dd HH:mm", Inv) + " " + a.Price.ToString(Inv)))));
            }
            tool.SetState(State.Terminated);
        }

        /// <summary>
        /// One word asks for grips or drawn calls; three words set a property or send a pointer
        /// event at device pixel (X, Y); any other shape throws FormatException, reported as usage.
        /// </summary>
        private static void Act(ChartWindow chart, AUHQ68QuantsequenzV10 tool, string[] w)
        {
            if (w.Length == 1 && w[0] == "points")
                foreach (Point p in tool.GetSelectionPoints(chart.Control, chart.Scale))
                    Console.WriteLine("  grip (" + p.X.ToString(Inv) + ", " + p.Y.ToString(Inv) + ")");
            else if (w.Length == 1 && (w[0] == "render" || w[0] == "hittest"))
                foreach (Drawn call in chart.Render(tool, w[0] == "hittest"))
                    Console.WriteLine("  " + call);
            else if (w.Length == 3 && w[0] == "set")
            {
                // Only public properties are found; an unknown name reports usage.
                PropertyInfo setting = tool.GetType().GetProperty(w[1]) ?? throw new FormatException();
                // The text is converted to the property's type, e.g. 'set FontSize 12' to an int;
                // text that does not convert throws a caught type.
                setting.SetValue(tool, Convert.ChangeType(w[2], setting.PropertyType, Inv));
            }
            else if (w.Length == 3)
            {
                double x = double.Parse(w[1], Inv), y = double.Parse(w[2], Inv);
                switch (w[0])
                {
                    case "down": chart.MouseDown(tool, x, y); break;
                    case "move": chart.MouseMove(tool, x, y); break;
                    case "up": chart.MouseUp(tool, x, y); break;
                    case "cursor": Console.WriteLine("  cursor " + (chart.CursorAt(tool, x, y)?.ToString() ?? "none")); break;
                    default: throw new FormatException();
                }
            }
            else throw new FormatException();
        }
    }
}
