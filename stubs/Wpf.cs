/*
 * Stand-in for the few members of WPF's input (PresentationCore, which Mono lacks) that the chart
 * window hands a drawing tool: the pointer's position, the presentation source with its transform
 * to device pixels, and named cursors. Point and Matrix are Mono's own, from WindowsBase.
 */
using System.Windows.Media;

namespace System.Windows.Input
{
    public interface IInputElement { }

    public static class Mouse
    {
        // Where the host last put the pointer, in device-independent units.
        public static Point Position { get; internal set; }

        public static Point GetPosition(IInputElement relativeTo) { return Position; }
    }

    public class Cursor
    {
        private readonly string name;

        public Cursor(string name) { this.name = name; }

        public override string ToString() { return name; }
    }

    public static class Cursors
    {
        public static readonly Cursor Pen = new Cursor("Pen"), No = new Cursor("No"), SizeWE = new Cursor("SizeWE");
    }
}

namespace System.Windows
{
    public class PresentationSource { public CompositionTarget CompositionTarget { get; set; } }
}

namespace System.Windows.Media
{
    public class CompositionTarget { public Matrix TransformToDevice { get; set; } }
}
