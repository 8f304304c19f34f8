using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

// Server state is static, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Snake_Multiplayer_Server.Tests
{
    /// <summary>
    /// Starts the real server once for the whole run, through Main, on a free loopback port.
    /// </summary>
    static class Server
    {
        public static readonly int Port = Start();

        static int Start()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            // With no terminal, Main's ReadKey loop throws once the server runs; the server goes on.
            Thread main = new Thread(() =>
            {
                try
                {
                    typeof(StateObject).Assembly.EntryPoint.Invoke(null, new object[] { new[] { port.ToString() } });
                }
                catch (TargetInvocationException) { }
            });
            main.IsBackground = true;
            main.Start();
            return port;
        }
    }

    /// <summary>
    /// Plays the game client over TCP; a map is a fixed frame of 1209 bytes.
    /// </summary>
    class Client : IDisposable
    {
        private TcpClient tcp;
        private NetworkStream stream;
        public char Texture;
        public string Map;
        public int Head;
        public int Facing;

        public Client()
        {
            // The first client may come before the server listens.
            for (int tries = 0; tcp == null; tries++)
            {
                try
                {
                    tcp = new TcpClient { NoDelay = true };
                    tcp.Connect(IPAddress.Loopback, Server.Port);
                }
                catch (SocketException) when (tries < 50)
                {
                    tcp = null;
                    Thread.Sleep(100);
                }
            }
            stream = tcp.GetStream();
            stream.ReadTimeout = 5000;
        }

        public static Client Join(char texture)
        {
            Client client = new Client { Texture = texture };
            client.Send("SMNP|handshake|" + texture);
            client.Map = client.ReadMap();
            Assert.Equal(3, client.Map.Count(c => c == texture));
            // A new snake's head is its top or left cell.
            client.Head = client.Map.IndexOf(texture);
            // A map sent between a tick's moves and its broadcast comes again with that broadcast.
            for (int i = 0; client.Tick() < 0; i++)
            {
                Assert.True(i < 2);
            }
            return client;
        }

        public void Send(string message)
        {
            stream.Write(Encoding.ASCII.GetBytes(message));
        }

        public string ReadMap()
        {
            byte[] frame = new byte[1209];
            stream.ReadExactly(frame);
            string text = Encoding.ASCII.GetString(frame);
            Assert.StartsWith("SMNP|map|", text);
            return text.Substring(9);
        }

        public string ReadToEnd()
        {
            // Bounded, so a client that is never closed fails rather than reads maps for ever.
            byte[] buffer = new byte[16384];
            int length = 0;
            for (int read = 1; read > 0 && length < buffer.Length; length += read)
            {
                read = stream.Read(buffer, length, buffer.Length - length);
            }
            return Encoding.ASCII.GetString(buffer, 0, length);
        }

        /// <summary>
        /// Reads the next map and returns the facing of the snake's move, or -1 if it did not move.
        /// </summary>
        public int Tick()
        {
            string last = Map;
            Map = ReadMap();
            int[] taken = Enumerable.Range(0, 1200).Where(i => Map[i] == Texture && last[i] != Texture).ToArray();
            Assert.True(taken.Length <= 1);
            if (taken.Length == 0)
            {
                return -1;
            }

            int dx = (taken[0] % 60 - Head % 60 + 60) % 60;
            int dy = (taken[0] / 60 - Head / 60 + 20) % 20;
            Head = taken[0];
            Facing = Array.IndexOf(new[] { (0, 19), (1, 0), (0, 1), (59, 0) }, (dx, dy));
            Assert.True(Facing >= 0, "the head moved more than one cell");
            return Facing;
        }

        /// <summary>
        /// Sends a facing and reads maps until the snake moves that way, at most two ticks on.
        /// </summary>
        public void Turn(int facing)
        {
            Send("SMNP|facing|" + facing);
            Assert.True(Tick() == facing || Tick() == facing);
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }

    public class ServerTests
    {
        [Fact]
        public void BadPortFallsBackToDefaultAndTakenPortStopsTheServer()
        {
            TcpListener taken = new TcpListener(IPAddress.Loopback, 25137);
            taken.Start();
            try
            {
                foreach (string port in new[] { "70000", "abc" })
                {
                    ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
                    info.ArgumentList.Add(typeof(StateObject).Assembly.Location);
                    info.ArgumentList.Add(port);
                    using Process server = Process.Start(info);
                    server.StandardInput.Close();
                    string output = server.StandardOutput.ReadToEnd();

                    Assert.True(server.WaitForExit(10000));
                    Assert.Contains("Nieprawidłowy port, używanie portu domyślnego, 25137.", output);
                    Assert.Contains("Błąd: ", output);
                    Assert.EndsWith("Serwer zakończył pracę", output.TrimEnd());
                }
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void HandshakeIsAnsweredWithTheMap()
        {
            using Client client = new Client();
            client.Send("SMNP|handshake|A");
            string map = client.ReadMap();

            int[] cells = Enumerable.Range(0, 1200).Where(i => map[i] == 'A').ToArray();
            Assert.Equal(3, cells.Length);
            Assert.True(cells[2] - cells[1] == cells[1] - cells[0] && (cells[1] - cells[0] == 1 || cells[1] - cells[0] == 60));
            Assert.Single(map, '*');
        }

        [Fact]
        public void TextureInUseIsRefusedAndTheServerGoesOn()
        {
            using Client first = Client.Join('B');
            using Client second = new Client();
            second.Send("SMNP|handshake|B");
            Assert.Equal("SMNP|connectionrefused|1", second.ReadToEnd());

            using Client third = Client.Join('C');
        }

        [Fact]
        public void FacingTurnsTheSnakeOnTheNextTickButNotStraightBack()
        {
            using Client client = Client.Join('S');
            int turn = (client.Facing + 1) % 4;
            client.Turn(turn);

            client.Send("SMNP|facing|" + (turn + 2) % 4);
            Assert.Equal(turn, client.Tick());
            Assert.Equal(turn, client.Tick());

            // Two messages in one read are both taken: the turn back is ignored, the other turn made.
            int next = (turn + 1) % 4;
            client.Send("SMNP|facing|" + (turn + 2) % 4 + "SMNP|facing|" + next);
            Assert.True(client.Tick() == next || client.Tick() == next);
        }

        [Fact]
        public void SnakeMovesEveryTickAcrossTheEdgesAndGrowsOnFood()
        {
            using Client client = Client.Join('T');
            client.Turn(0);
            // Twenty moves up cross the top edge once.
            Stopwatch clock = Stopwatch.StartNew();
            for (int i = 0; i < 20; i++)
            {
                Assert.Equal(0, client.Tick());
            }
            Assert.InRange(clock.ElapsedMilliseconds, 2500, 6000);

            for (int tick = 0; client.Map.Count(c => c == 'T') == 3; tick++)
            {
                Assert.True(tick < 60);
                int food = client.Map.IndexOf('*');
                int dx = (food % 60 - client.Head % 60 + 60) % 60;
                int dy = (food / 60 - client.Head / 60 + 20) % 20;
                // A vertical snake keeps its way, as a turn straight back is ignored.
                int facing = dx != 0 ? (dx < 30 ? 1 : 3) : client.Facing % 2 == 0 ? client.Facing : (dy < 10 ? 2 : 0);
                if (facing != client.Facing)
                {
                    client.Turn(facing);
                }
                else
                {
                    Assert.Equal(facing, client.Tick());
                }
            }

            Assert.Equal(4, client.Map.Count(c => c == 'T'));
            Assert.Single(client.Map, '*');
        }

        [Fact]
        public void RunningIntoASnakeKillsTheSnakeThatMovedIn()
        {
            using Client a = Client.Join('K');
            using Client b = Client.Join('L');
            for (int i = 0; a.Map != b.Map; i++)
            {
                Assert.True(i < 10);
                a.Tick();
            }

            // a runs along its row; b goes up to that row and then runs at a head-on.
            a.Send("SMNP|facing|1");
            int sent = -1;
            for (int tick = 0; a.Tick() >= 0 & b.Tick() >= 0; tick++)
            {
                Assert.True(tick < 100);
                int facing = b.Head / 60 == a.Head / 60 && a.Facing % 2 == 1 ? 4 - a.Facing : 0;
                if (facing != sent)
                {
                    b.Send("SMNP|facing|" + facing);
                    sent = facing;
                }
            }

            Client dead = a.Map.Contains('K') ? b : a;
            Client alive = dead == a ? b : a;
            for (int i = 0; i < 3; i++)
            {
                Assert.DoesNotContain(dead.Texture, dead.Map);
                Assert.True(alive.Tick() >= 0);
                Assert.Equal(-1, dead.Tick());
            }

            // The survivor runs over the dead snake's cells, which its leaving must not blank.
            int length = alive.Map.Count(c => c == alive.Texture);
            dead.Dispose();
            for (int i = 0; i < 2; i++)
            {
                alive.Tick();
                Assert.True(alive.Map.Count(c => c == alive.Texture) >= length);
            }
        }

        [Fact]
        public void ProtocolBreachIsKicked()
        {
            foreach (string message in new[] { "HELLO|handshake|D", "SMNP|dance|D", "SMNP|handshake", "SMNP|handshake|*", "SMNP|handshake|#", "SMNP|handshake| ", "SMNP|handshake|DD" })
            {
                using Client client = new Client();
                client.Send(message);
                Assert.Equal("SMNP|kick|1", client.ReadToEnd());
            }

            using Client joined = Client.Join('D');
            joined.Send("SMNP|facing|4");
            Assert.EndsWith("SMNP|kick|1", joined.ReadToEnd());

            using Client next = Client.Join('E');
        }

        [Fact]
        public void DisconnectedSnakeLeavesTheMapAndFreesItsTexture()
        {
            using Client stay = Client.Join('G');
            Client leave = Client.Join('H');
            for (int i = 0; !stay.Map.Contains('H'); i++)
            {
                Assert.True(i < 10);
                stay.Tick();
            }

            leave.Dispose();
            for (int i = 0; stay.Map.Contains('H'); i++)
            {
                Assert.True(i < 10);
                stay.Tick();
            }

            using Client again = Client.Join('H');
        }
    }
}
