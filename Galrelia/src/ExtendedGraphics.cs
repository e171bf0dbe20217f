/*
 * Draws or fills rectangles with rounded corners on a Graphics supplied by the caller. Both public
 * methods build the same outline with RoundRectangle and dispose it after a single draw call.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Galrelia
{
    /// <summary>
    /// Disegno di rettangoli con gli angoli arrotondati
    /// </summary>
    public class ExtendedGraphics
    {
        private Graphics _graphics;

        public ExtendedGraphics(Graphics graphics)
        {
            _graphics = graphics;
        }

        public void DrawRoundRectangle(Pen pen, float x, float y, float width, float height, float radius)
        {
            using (GraphicsPath path = RoundRectangle(x, y, width, height, radius))
                _graphics.DrawPath(pen, path);
        }

        public void FillRoundRectangle(Brush brush, float x, float y, float width, float height, float radius)
        {
            using (GraphicsPath path = RoundRectangle(x, y, width, height, radius))
                _graphics.FillPath(brush, path);
        }

        private static GraphicsPath RoundRectangle(float x, float y, float width, float height, float radius)
        {
            // Each corner arc sits in a square whose side is twice the radius. With x 10, width
            // 100 and radius 5, the top-right square starts at 10 + 100 - 10 = 100.
            float d = radius * 2;
            GraphicsPath path = new GraphicsPath();
            // The arcs run clockwise from the top-left corner. The path joins consecutive arcs
            // with straight edges, and CloseFigure adds the last, left edge.
            path.AddArc(x, y, d, d, 180, 90);
            path.AddArc(x + width - d, y, d, d, 270, 90);
            path.AddArc(x + width - d, y + height - d, d, d, 0, 90);
            path.AddArc(x, y + height - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
