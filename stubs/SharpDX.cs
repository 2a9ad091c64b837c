/*
 * Stand-in for SharpDX's Direct2D and DirectWrite, Windows' renderer, which does not run here. The
 * render target draws nothing: it records every call in order, with its coordinates, width, colour
 * and text, so that a program can print what a tool drew and a test can read it. A text's box is a
 * plain estimate from its length and the font size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SharpDX.DirectWrite;

namespace SharpDX.Direct2D1
{
    public enum AntialiasMode { PerPrimitive, Aliased }

    public struct Ellipse
    {
        public Vector2 Point;
        public float RadiusX, RadiusY;

        public Ellipse(Vector2 center, float radiusX, float radiusY) { Point = center; RadiusX = radiusX; RadiusY = radiusY; }
    }

    public class Brush : IDisposable { public void Dispose() { } }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(RenderTarget renderTarget, Color color) { Color = color; }

        public Color Color { get; }
    }

    /// <summary>
    /// One recorded call. (X, Y) and (X2, Y2) are a line's ends, an ellipse's centre and radii, or
    /// a box's top left and bottom right corners.
    /// </summary>
    public class Drawn
    {
        public string Call, Text;
        public float X, Y, X2, Y2, Width;
        public Color Color;

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.#}, {2:0.#}) ({3:0.#}, {4:0.#}) width {5:0.#} #{6:X2}{7:X2}{8:X2} {9}",
                Call, X, Y, X2, Y2, Width, Color.R, Color.G, Color.B, Text).TrimEnd();
        }
    }

    public class RenderTarget
    {
        public readonly List<Drawn> Calls = new List<Drawn>();

        private void Record(string call, float x, float y, float x2, float y2, float width, Brush brush, string text = null)
        {
            SolidColorBrush solid = brush as SolidColorBrush;
            Calls.Add(new Drawn { Call = call, X = x, Y = y, X2 = x2, Y2 = y2, Width = width, Color = solid == null ? new Color() : solid.Color, Text = text });
        }

        public void DrawLine(Vector2 point0, Vector2 point1, Brush brush, float strokeWidth)
        { Record("DrawLine", point0.X, point0.Y, point1.X, point1.Y, strokeWidth, brush); }

        public void FillEllipse(Ellipse ellipse, Brush brush)
        { Record("FillEllipse", ellipse.Point.X, ellipse.Point.Y, ellipse.RadiusX, ellipse.RadiusY, 0, brush); }

        public void DrawEllipse(Ellipse ellipse, Brush brush, float strokeWidth)
        { Record("DrawEllipse", ellipse.Point.X, ellipse.Point.Y, ellipse.RadiusX, ellipse.RadiusY, strokeWidth, brush); }

        public void FillRectangle(RectangleF rect, Brush brush)
        { Record("FillRectangle", rect.Left, rect.Top, rect.Right, rect.Bottom, 0, brush); }

        public void DrawTextLayout(Vector2 origin, TextLayout textLayout, Brush defaultForegroundBrush)
        {
            Record("DrawTextLayout", origin.X, origin.Y, origin.X + textLayout.Metrics.WidthIncludingTrailingWhitespace,
                origin.Y + textLayout.Metrics.Height, 0, defaultForegroundBrush, textLayout.Text);
        }

        public void PushAxisAlignedClip(RectangleF clipRect, AntialiasMode antialiasMode)
        { Record("PushAxisAlignedClip", clipRect.Left, clipRect.Top, clipRect.Right, clipRect.Bottom, 0, null); }

        public void PopAxisAlignedClip() { Record("PopAxisAlignedClip", 0, 0, 0, 0, 0, null); }
    }
}

namespace SharpDX.DirectWrite
{
    public class Factory { }

    public enum WordWrapping { Wrap, NoWrap }

    public class TextFormat : IDisposable
    {
        public TextFormat(Factory factory, string fontFamilyName, float fontSize) { FontSize = fontSize; }

        public float FontSize { get; }
        public WordWrapping WordWrapping { get; set; }

        public void Dispose() { }
    }

    public struct TextMetrics { public float WidthIncludingTrailingWhitespace, Height; }

    public class TextLayout : IDisposable
    {
        /// <summary>
        /// Lays the text out on one line: each character 0.6 of the font size wide, the line 1.2 of it high.
        /// </summary>
        public TextLayout(Factory factory, string text, TextFormat textFormat, float maxWidth, float maxHeight)
        {
            Text = text;
            Metrics = new TextMetrics { WidthIncludingTrailingWhitespace = text.Length * textFormat.FontSize * 0.6f, Height = textFormat.FontSize * 1.2f };
        }

        public string Text { get; }
        public TextMetrics Metrics { get; }

        public void Dispose() { }
    }
}
