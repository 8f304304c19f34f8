using System.Collections.Generic;
using System.Net.Sockets;

namespace Snake_Multiplayer_Server
{
    /// <summary>
    /// Points is a queue from tail (front) to head (back), and Length is the number of points the
    /// snake keeps after each move.
    /// </summary>
    class Snake
    {
        public bool Accepted = false;

        public bool Alive = true;

        public char Texture = '@';

        public Socket Socket;

        public Queue<Point> Points = new Queue<Point>();

        public int Length = 3;

        /// <summary>
        /// Both default to 0, facing up, which matches the vertical spawn.
        /// </summary>
        public byte Facing;
        public byte LastFacing;

        public void Move(Point newLocation)
        {
            // The tail stays while the snake is shorter than Length, so it grows by one.
            if (Points.Count >= Length) Points.Dequeue();
            Points.Enqueue(newLocation);
        }
    }
}
