namespace Velrato.Shared.WindowState
{
    // A rectangle in virtual-screen pixels (x, y = top-left). No Win32, no
    // WinForms: callers convert from their own rectangle types.
    public struct PixelRect
    {
        public int X { get; private set; }
        public int Y { get; private set; }
        public int W { get; private set; }
        public int H { get; private set; }

        public PixelRect(int x, int y, int w, int h)
            : this()
        {
            X = x;
            Y = y;
            W = w;
            H = h;
        }

        /// <summary>
        /// Right and Bottom are exclusive edges. (10, 0, 5, 5) has Right 15, and Contains(15, 0) is
        /// false.
        /// </summary>
        public int Right { get { return X + W; } }
        public int Bottom { get { return Y + H; } }
        /// <summary>
        /// Empty rects report 0, so a -2 x -3 rect never reads as area 6.
        /// </summary>
        public int Area { get { return IsEmpty ? 0 : W * H; } }
        public bool IsEmpty { get { return W <= 0 || H <= 0; } }

        public bool Contains(int x, int y)
        {
            return x >= X && x < Right && y >= Y && y < Bottom;
        }

        // Overlap of two rects; disjoint rects give an empty (0 x 0) rect.
        public static PixelRect Intersect(PixelRect a, PixelRect b)
        {
            int x = a.X > b.X ? a.X : b.X;
            int y = a.Y > b.Y ? a.Y : b.Y;
            int r = a.Right < b.Right ? a.Right : b.Right;
            int btm = a.Bottom < b.Bottom ? a.Bottom : b.Bottom;
            // Rects that only touch (r == x) count as disjoint.
            if (r <= x || btm <= y)
                return new PixelRect(0, 0, 0, 0);
            return new PixelRect(x, y, r - x, btm - y);
        }
    }
}
