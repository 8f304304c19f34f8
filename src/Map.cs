/*
 * Stores the game board as a 60 by 20 grid of characters, all blank at first, and flattens it into
 * one 1200-character string.
 */
using System;

namespace Snake_Multiplayer_Server
{
    class Map
    {
        /// <summary>
        /// Indexed [x, y] with x from 0 to 59 and y from 0 to 19; any other point throws
        /// IndexOutOfRangeException.
        /// </summary>
        private char[,] points = new char[60, 20];

        public Map()
        {
            for (int i = 0; i < 60; i++)
            {
                for (int j = 0; j < 20; ++j)
                {
                    points[i, j] = ' ';
                }
            }
        }

        public char GetCharAt(Point point)
        {
            return points[point.X, point.Y];
        }

        public void SetCharAt(Point point, char newChar)
        {
            points[point.X, point.Y] = newChar;
        }

        public override String ToString()
        {
            String response = "";

            // Rows are outer, so cell (x, y) lands at index y * 60 + x; for example, (3, 5) is at
            // 303.
            for (int j = 0; j < 20; j++)
            {
                for (int i = 0; i < 60; i++)
                {
                    response += GetCharAt(new Point(i, j)).ToString();
                }
            }

            return response;
        }
    }
}
