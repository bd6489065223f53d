// Stand-in for Eto.Drawing: a size in pixels.
namespace Eto.Drawing
{
    public struct Size
    {
        public Size(int width, int height) { Width = width; Height = height; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
