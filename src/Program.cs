/*
 * Runs a TCP snake server. The accept loop adds a snake for each client, each socket's receive
 * callback splits incoming text into SMNP messages that handshake or steer, and a 150 ms timer
 * moves every accepted living snake and sends the whole map to every accepted client. A valid
 * handshake claims a one-character texture and places three cells on the shared Map. Eating food
 * grows a snake and places new food, while hitting any other character kills it. Disconnects,
 * protocol breaches and refusals all end in RemoveSnake, which closes the socket and frees the id.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;

namespace Snake_Multiplayer_Server
{
    /// <summary>
    /// Server state is static and shared between the accept loop, socket callbacks and the timer
    /// thread, which take a lock on the snake table before they touch it or the map.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Default port, replaced only when the first argument parses to a number from 1 to 65535.
        /// </summary>
        private static int port = 25137;
        private static TcpListener listener;
        private static Dictionary<int, Snake> snakes = new Dictionary<int, Snake>();
        /// <summary>
        /// Highest id in the table, or -1 when it is empty; loops walk ids 0 to topSnake and test
        /// ContainsKey, since ids freed by RemoveSnake leave gaps.
        /// </summary>
        private static int topSnake = -1;
        private static Map map = new Map();

        static void Main(string[] args)
        {
            Console.WriteLine("SNEJK MULTIPLEJER dla ubogich - serwer");
            Console.WriteLine();

            GetPort(args);

            Console.WriteLine();

            // If the listener cannot bind, Start logs the error and returns false, and Main goes
            // straight to the shutdown message.
            if (Start())
            {
                // Being async void, AcceptConnections returns at its first await and keeps
                // accepting in the background while Main continues.
                AcceptConnections();

                lock (snakes)
                {
                    SpawnFood();
                }
                
                // Tick only starts the timer; the loop below keeps the process alive by reading
                // and discarding keys.
                Tick();

                while (true)
                {
                    Console.ReadKey(true);
                }
            }

            Log("Serwer zakończył pracę");
            Console.ReadLine();
        }

        static void Log(string message)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + message);
        }

        static void GetPort(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Używanie portu domyślnego, 25137.");
                Console.WriteLine("Aby zmienić port, uruchom serwer z argumentem.");
                return;
            }

            try
            {
                // Input such as "70000" parses but fails the range check; "abc" or "99999999999"
                // throws and falls back to the default port.
                int _port = Convert.ToInt32(args[0]);
                if (_port < 1 || _port > 65535) {
                    Console.WriteLine("Nieprawidłowy port, używanie portu domyślnego, 25137.");
                    return;
                }

                port = _port;
                Console.WriteLine("Używanie portu " + port + ".");
            }
            catch (System.Exception e) when (e is System.FormatException || e is System.OverflowException)
            {
                Console.WriteLine("Nieprawidłowy port, używanie portu domyślnego, 25137.");
            }
        }

        static bool Start()
        {
            try
            {
                // Binds to the loopback address, so only clients on this machine can connect.
                listener = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
                listener.Start();
            }
            catch (SocketException e)
            {
                Log("Błąd: " + e.Message);
                return false;
            }

            Log("Serwer rozpoczął pracę");

            return true;
        }

        /// <summary>
        /// Each client gets the lowest free id under the lock and then its own chain of receive
        /// callbacks. Until a valid handshake its snake is in the table but not Accepted, so ticks
        /// neither move it nor send it the map.
        /// </summary>
        static async void AcceptConnections()
        {
            while (true)
            {
                Socket socket = await listener.AcceptSocketAsync();
                int id;
                lock (snakes)
                {
                    id = AddSnake(socket);
                }

                StateObject state = new StateObject(id);
                state.WorkSocket = socket;

                var ip = socket.RemoteEndPoint as IPEndPoint;
                Log("Przyjęto połączenie od węża " + id + " (" + ip.Address + ")");
                socket.BeginReceive(state.Buffer, 0, state.Buffer.Length, 0, new AsyncCallback(OnReceive), state);
            }
        }

        static void OnReceive(IAsyncResult ar)
        {
            // Runs on an I/O thread for each completed read; holding the lock for the whole body
            // keeps parsing, kicks and removal from interleaving with a tick.
            StateObject state = (StateObject)ar.AsyncState;
            lock (snakes)
            {
                try {
                    // A zero-byte read, as when the client closes, splits into one empty string,
                    // which ParseMessage handles as a protocol breach.
                    int bytesRead = state.WorkSocket.EndReceive(ar);
                    byte[] received = new byte[bytesRead];
                    Array.Copy(state.Buffer, received, bytesRead);

                    // Messages have no delimiter, so a read is cut before each "SMNP|" that does not
                    // start it; a message split across two reads still breaks the protocol check.
                    foreach (string message in Regex.Split(Encoding.ASCII.GetString(received), "(?<!^)(?=SMNP\\|)"))
                    {
                        // A kick or refusal has removed the snake, and the rest of the read goes with it.
                        if (!snakes.ContainsKey(state.ID)) break;
                        // A read of "SMNP|facing|1SMNP|facing|2" yields two messages applied in
                        // order, so the later facing wins unless the reversal rule refuses it.
                        ParseMessage(state.ID, message);
                    }

                    // nowy stan
                    StateObject newState = new StateObject(state.ID);
                    newState.WorkSocket = state.WorkSocket;
                    // Throws ObjectDisposedException if ParseMessage has just kicked this snake and
                    // closed the socket, and that catch calls RemoveSnake again, which returns early,
                    // as the lock keeps a new client from taking the id in between.
                    newState.WorkSocket.BeginReceive(newState.Buffer, 0, newState.Buffer.Length, 0, new AsyncCallback(OnReceive), newState);
                }
                catch (SocketException)
                {
                    Log("Wąż " + state.ID + " rozłączył się");
                    // Does nothing if a kick or refusal already removed this id.
                    RemoveSnake(state.ID);
                }
                catch (ObjectDisposedException)
                {
                    Log("Wąż " + state.ID + " rozłączył się");
                    RemoveSnake(state.ID);

                }
            }
        }

        static void ParseMessage(int sender, string message)
        {
            // Only the first three '|' fields are read: "SMNP|facing|1|x" steers east, while
            // "SMNP|facing" or "HELLO|facing|1" gets the client kicked. A trailing newline after
            // the value is a breach too.
            string[] components = message.Split('|');
            if (components.Length < 3 || components[0] != "SMNP")
            {
                HandleProtocolBreach(sender);
                return;
            }

            if (components[1] == "handshake")
            {
                HandleHandshake(sender, components[2]);
            }
            else if (components[1] == "facing")
            {
                RegisterSnakeFacing(sender, components[2]);
            }
            else
            {
                HandleProtocolBreach(sender);
            }
        }

        /// <summary>
        /// Blocking ASCII send; a broken connection throws SocketException to the caller, which
        /// OnReceive's catch turns into removal and BroadcastMap ignores.
        /// </summary>
        static void Send(int id, string message)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(message);
            snakes[id].Socket.Send(bytes);
        }

        /// <summary>
        /// Linear search for the lowest unused id: with 0, 1 and 3 taken, the new snake gets 2 and
        /// topSnake stays 3.
        /// </summary>
        static int AddSnake(Socket socket)
        {
            int id = 0;
            for (; snakes.ContainsKey(id); id++) { }

            snakes[id] = new Snake();
            snakes[id].Socket = socket;

            if (id > topSnake)
            {
                topSnake = id;
            }

            return id;
        }

        static void RemoveSnake(int id)
        {
            if (!snakes.ContainsKey(id)) {
                return;
            }

            snakes[id].Socket.Close();

            foreach (Point p in snakes[id].Points)
            {
                map.SetCharAt(p, ' ');
            }

            snakes.Remove(id);

            if (id == topSnake)
            {
                // Rescans downward for the next id still present. Removing 2 from {0, 2} sets
                // topSnake to 0; removing the only id 0 runs no iterations, so the check below
                // sets -1.
                for (int i = topSnake - 1; i >= 0; --i)
                {
                    if (snakes.ContainsKey(i))
                    {
                        topSnake = i; 
                        break;
                    }
                }

                if (id == topSnake)
                {
                    topSnake = -1;
                }
            }
        }

        /// <summary>
        /// Places three cells and marks the snake Accepted, returning false only when no spawn is
        /// free. snakes.Count includes clients not yet handshaken, so the fixed column-3 spot is
        /// used only when this client is alone in the table; otherwise a random cell that
        /// CheckSpawn accepts is drawn.
        /// </summary>
        static bool SpawnSnake(int id)
        {
            if (snakes.Count > 1)
            {
                // znajdź wolne miejsce
                List<Tuple<Point, int>> availableSpawns = new List<Tuple<Point, int>>();
                // Stopping at 56 and 16 keeps each +2 probe inside the grid, so no spawn starts in
                // the last three columns or rows.
                for (int i = 0; i < 57; i++)
                {
                    for (int j = 0; j < 17; j++)
                    {
                        int orientation = CheckSpawn(new Point(i, j));
                        if (orientation > 0)
                        {
                            availableSpawns.Add(new Tuple<Point, int>(new Point(i, j), orientation));
                        }
                    }
                }

                // With no free spawn the client is refused rather than indexing an empty list.
                if (availableSpawns.Count == 0) return false;

                Random r = new Random();
                Tuple<Point, int> spawn = availableSpawns[r.Next(availableSpawns.Count)];

                Point point = spawn.Item1;

                // wertykalnie
                if (spawn.Item2 == 1)
                {
                    // The queue runs tail to head, so the chosen point, enqueued last, is the head
                    // with the body below it; Facing keeps its default 0, upward, away from the
                    // body.
                    snakes[id].Points.Enqueue(new Point(point.X, point.Y + 2));
                    snakes[id].Points.Enqueue(new Point(point.X, point.Y + 1));
                    snakes[id].Points.Enqueue(point);

                    map.SetCharAt(point, snakes[id].Texture);
                    map.SetCharAt(new Point(point.X, point.Y + 1), snakes[id].Texture);
                    map.SetCharAt(new Point(point.X, point.Y + 2), snakes[id].Texture);
                }
                // poziomo
                else
                {
                    snakes[id].Points.Enqueue(new Point(point.X + 2, point.Y));
                    snakes[id].Points.Enqueue(new Point(point.X + 1, point.Y));
                    snakes[id].Points.Enqueue(point);

                    map.SetCharAt(point, snakes[id].Texture);
                    map.SetCharAt(new Point(point.X + 1, point.Y), snakes[id].Texture);
                    map.SetCharAt(new Point(point.X + 2, point.Y), snakes[id].Texture);

                    // The head is the left end, so facing west (3) moves it away from the body.
                    snakes[id].Facing = 3;
                    snakes[id].LastFacing = 3;
                }
            }
            else
            {
                snakes[id].Points.Enqueue(new Point(3, 5));
                snakes[id].Points.Enqueue(new Point(3, 4));
                snakes[id].Points.Enqueue(new Point(3, 3));

                map.SetCharAt(new Point(3, 5), snakes[id].Texture);
                map.SetCharAt(new Point(3, 4), snakes[id].Texture);
                map.SetCharAt(new Point(3, 3), snakes[id].Texture);
                // The fixed spawn may cover the food, which is then placed again.
                if (!map.ToString().Contains('*')) SpawnFood();
            }

            snakes[id].Accepted = true;

            // The new client gets the map at once rather than on the next tick.
            SendMap(id);
            return true;
        }

        /// <summary>
        /// Returns 2 when the point and the two cells to its right are blank, else 1 when it and
        /// the two below are, else 0; horizontal wins when both fit.
        /// </summary>
        static int CheckSpawn(Point point)
        {
            bool allBlankH = map.GetCharAt(point) == ' ' // o * *
                && map.GetCharAt(new Point(point.X + 1, point.Y)) == ' ' // o * *
                && map.GetCharAt(new Point(point.X + 2, point.Y)) == ' '; // o * *

            bool allBlankV = map.GetCharAt(point) == ' ' // o . . 
                && map.GetCharAt(new Point(point.X, point.Y + 1)) == ' ' // * . .
                && map.GetCharAt(new Point(point.X, point.Y + 2)) == ' '; // * . .


            if (allBlankH) return 2;
            if (allBlankV) return 1;

            return 0;
        }

        /// <summary>
        /// Picks a random blank cell for new food; it runs at start and whenever food is eaten or
        /// covered by the fixed spawn.
        /// </summary>
        static void SpawnFood()
        {
            List<Point> available = new List<Point>();
            for (int i = 0; i < 60; i++)
            {
                for(int j = 0; j < 20; j++)
                {
                    if (map.GetCharAt(new Point(i, j)) == ' ')
                    {
                        available.Add(new Point(i, j));
                    }
                }
            }

            Random r = new Random();
            Point fruit = available[r.Next(available.Count)];

            map.SetCharAt(fruit, '*');
        }

        /// <summary>
        /// Moves one snake a cell in its Facing. A move into a blank cell enqueues a head, and with
        /// Points then holding Length + 1 cells the tail is dropped below. Eating raises Length
        /// first, so with Length 3 the queue grows to 4 and keeps its tail.
        /// </summary>
        static void MoveSnake(int id)
        {
            if (snakes[id].Points.Count == 0) return;

            // ToArray copies the queue tail first, so its last element is the head.
            Point head = snakes[id].Points.ToArray()[snakes[id].Points.Count - 1];
            Point newHead = new Point(0, 0);
            if (snakes[id].Facing == 0)
            {
                newHead = new Point(head.X, head.Y - 1);
            } else if (snakes[id].Facing == 1)
            {
                newHead = new Point(head.X + 1, head.Y);
            } else if (snakes[id].Facing == 2)
            {
                newHead = new Point(head.X, head.Y + 1);
            } else if (snakes[id].Facing == 3)
            {
                newHead = new Point(head.X - 1, head.Y);
            }

            // west
            if (newHead.X < 0)
            {
                newHead.X = 59;
            }
            // east
            if (newHead.X > 59)
            {
                newHead.X = 0;
            }
            // north
            if (newHead.Y < 0)
            {
                newHead.Y = 19;
            }
            // south
            if (newHead.Y > 19)
            {
                newHead.Y = 0;
            }

            // The target is read before the tail is removed, so moving into the cell the tail is
            // about to leave counts as hitting itself.
            if (map.GetCharAt(newHead) == ' ')
            {
                snakes[id].Points.Enqueue(newHead);

                map.SetCharAt(newHead, snakes[id].Texture);
            }
            else if (map.GetCharAt(newHead) == '*')
            {
                snakes[id].Points.Enqueue(newHead);
                map.SetCharAt(newHead, snakes[id].Texture);
                snakes[id].Length++;
                SpawnFood();
                Log("Wąż " + id + " (" + snakes[id].Texture.ToString() + ") zdobył punkt!");
            }
            else
            {
                // A dead snake stays in the table and keeps receiving the map, but ticks no longer
                // move it.
                snakes[id].Alive = false;
                int killer = -1;

                for (int i = 0; i <= topSnake; i++)
                {
                    // The killer is whichever snake has the texture found at the collision cell; any
                    // other character leaves it -1, so the log line below reads the cell itself.
                    if (snakes.ContainsKey(i) && snakes[i].Texture == map.GetCharAt(newHead))
                    {
                        killer = i;
                    }
                }

                if (killer != id)
                {
                    Log("Wąż " + id + " (" + snakes[id].Texture.ToString() + ") wpadł w węża " + killer + " (" + map.GetCharAt(newHead).ToString() + ")!");
                } else
                {
                    Log("Wąż " + id + " (" + snakes[id].Texture.ToString() + ") wpadł w samego siebie!");
                }

                foreach (Point p in snakes[id].Points)
                {
                    map.SetCharAt(p, ' ');
                }
                // Others may move onto these cells, which RemoveSnake must not blank again.
                snakes[id].Points.Clear();
            }

            if (snakes[id].Points.Count > snakes[id].Length)
            {
                Point dequeued = snakes[id].Points.Dequeue();
                map.SetCharAt(dequeued, ' ');
            }

            // Records the direction actually moved, which RegisterSnakeFacing checks to refuse
            // reversals.
            snakes[id].LastFacing = snakes[id].Facing;
        }

        /// <summary>
        /// Ascending id order decides races: when two heads aim at one blank cell, the lower id
        /// takes it and the higher one dies on it.
        /// </summary>
        static void MoveAllSnakes(Object sender, ElapsedEventArgs e)
        {
            lock (snakes)
            {
                for (int i = 0; i <= topSnake; i++)
                {
                    if (snakes.ContainsKey(i) && snakes[i].Accepted && snakes[i].Alive)
                    {
                        MoveSnake(i);
                    }
                }

                // Every accepted client, dead or alive, gets the same board after all moves.
                BroadcastMap();
            }
        }

        static void SendMap(int id)
        {
            Send(id, "SMNP|map|" + map.ToString());
        }

        static void BroadcastMap()
        {
            for (int i = 0; i <= topSnake; i++)
            {
                if (snakes.ContainsKey(i) && snakes[i].Accepted)
                {
                    try
                    {
                        SendMap(i);
                    }
                    // A reset connection is removed by its own receive; the others still get the map.
                    catch (SocketException)
                    {
                    }
                }
            }
        }

        static void Tick()
        {
            // One tick every 150 ms; Elapsed runs on a thread-pool thread, and a tick that comes
            // during a slow previous one waits for its lock.
            System.Timers.Timer timer = new System.Timers.Timer(150);
            // Hook up the Elapsed event for the timer. 
            timer.Elapsed += MoveAllSnakes;
            timer.AutoReset = true;
            timer.Enabled = true;
        }

        /// <summary>
        /// A turn is refused only when it reverses LastFacing, not the pending Facing. While moving
        /// up, "1" then "2" before a tick sets east and then keeps it, since down still reverses
        /// the last move.
        /// </summary>
        static void RegisterSnakeFacing(int id, string facing)
        {
            if (facing == "0")
            {
                if (snakes[id].LastFacing != 2)
                {
                    snakes[id].Facing = 0;
                }
            } else if (facing == "1")
            {
                if (snakes[id].LastFacing != 3)
                {
                    snakes[id].Facing = 1;
                }
            } else if (facing == "2")
            {
                if (snakes[id].LastFacing != 0)
                {
                    snakes[id].Facing = 2;
                }
            } else if (facing == "3")
            {
                if (snakes[id].LastFacing != 1)
                {
                    snakes[id].Facing = 3;
                }
            }
            else
            {
                // Anything other than "0" to "3" is a protocol breach.
                HandleProtocolBreach(id);
            }
        }

        /// <summary>
        /// The reason is sent before RemoveSnake closes the socket; the handshake refuses with "0"
        /// for no free spawn and "1" for a taken texture.
        /// </summary>
        static void RefuseConnection(int id, string reason)
        {
            Send(id, "SMNP|connectionrefused|" + reason);
            RemoveSnake(id);

            if (reason == "0")
            {
                Log("Odrzucono prośbę o zalogowanie węża " + id + ": brak miejsca na mapie");
            }
            else if (reason == "1")
            {
                Log("Odrzucono prośbę o zalogowanie węża " + id + ": tekstura w użyciu");
            }
            else if (reason == "2")
            {
                Log("Odrzucono prośbę o zalogowanie węża " + id + ": przekroczono limit graczy");
            }
            else
            {
                Log("Odrzucono prośbę o zalogowanie węża " + id + ": " + reason);
            }
        }

        static void KickSnake(int id, string reason)
        {
            Send(id, "SMNP|kick|" + reason);
            RemoveSnake(id);
        }

        static void HandleHandshake(int id, string texture)
        {
            // Textures are painted on the map and read back to find collisions and killers, so one
            // character is required and '*' (food), ' ' (blank) and '#' are refused.
            if (texture.Length != 1)
            {
                HandleProtocolBreach(id);
                return;
            }
            
            if (texture == "*" || texture == "#" || texture == " ")
            {
                HandleProtocolBreach(id);
                return;
            }

            // Only accepted snakes hold a texture, so when two waiting clients pick the same one,
            // the first to finish its handshake wins and the second is refused.
            for (int i = 0; i <= topSnake; i++)
            {
                if (snakes.ContainsKey(i) && snakes[i].Texture == texture[0] && snakes[i].Accepted)
                {
                    RefuseConnection(id, "1");
                    return;
                }
            }

            // Set before spawning, because SpawnSnake paints the cells with it.
            snakes[id].Texture = texture[0];

            if (!SpawnSnake(id))
            {
                RefuseConnection(id, "0");
                return;
            }

            Log("Wąż " + id + " został przyjęty ze znakiem " + texture);
        }

        static void HandleProtocolBreach(int id)
        {
            Log("Wąż " + id + " złamał protokół!");
            KickSnake(id, "1");
        }
    }
}
