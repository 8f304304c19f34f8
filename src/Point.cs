/*
 * Mutable pair of grid coordinates, column X and row Y, with reference equality.
 */
namespace Snake_Multiplayer_Server
{
    class Point
    {
        public int X;
        public int Y;

        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }
    }
}
