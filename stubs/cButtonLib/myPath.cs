// Stand-in for the outside control library cButtonLib, which no package registry serves.
// It holds only the member that LanriDor calls.
using System.Drawing;
using System.Drawing.Drawing2D;

namespace cButtonLib
{
    public static class myPath
    {
        // A closed path around r with corners rounded by radius; the right and bottom edges
        // are drawn n pixels inside r.
        public static GraphicsPath RoundedRectangle(Rectangle r, int radius, int n)
        {
            int d = radius * 2;
            int right = r.Right - n;
            int bottom = r.Bottom - n;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(r.Left, r.Top, d, d, 180, 90);
            path.AddArc(right - d, r.Top, d, d, 270, 90);
            path.AddArc(right - d, bottom - d, d, d, 0, 90);
            path.AddArc(r.Left, bottom - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
