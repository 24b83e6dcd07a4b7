// Stand-in, not the real thing: it plays the two programs the viewer talks to that cannot be had
// here, the agent on the controlled machine (the host, reached directly over the peer port) and
// the cloud relay (the relay port). It listens on 127.0.0.1 only and sends a picture it draws.
// Usage: HostStub PEER_PORT RELAY_PORT SESSION_ID
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraleTor.Stubs
{
    /// <summary>
    /// Sends about ten frames a second to each viewer and prints what each viewer sends.
    /// </summary>
    public static class HostStub
    {
        private static int frameNumber;
        private static string lastLine = "(none yet)";

        public static void Main(string[] args)
        {
            string sessionId = args[2];
            Listen(int.Parse(args[0]), ServePeer);
            Listen(int.Parse(args[1]), client => ServeRelay(client, sessionId));
            Console.WriteLine($"HostStub: peer on 127.0.0.1:{args[0]}, relay on 127.0.0.1:{args[1]}, session {sessionId}");
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Listen(int port, Action<TcpClient> serve)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Run(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Run(() => serve(client));
                }
            });
        }

        /// <summary>
        /// Peer format: Int32 length, Int64 capture time (Unix ms), the JPEG; each line received is printed.
        /// </summary>
        private static void ServePeer(TcpClient client)
        {
            var writer = new BinaryWriter(client.GetStream());
            SendFrames((image, ts) =>
            {
                writer.Write(image.Length);
                writer.Write(ts);
                writer.Write(image);
                writer.Flush();
            });
            Print("peer", new StreamReader(client.GetStream()), line => line);
        }

        /// <summary>
        /// Relay format: one JSON object a line. Frames start after a join that names sessionId.
        /// </summary>
        private static void ServeRelay(TcpClient client, string sessionId)
        {
            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            Print("relay", new StreamReader(client.GetStream()), line =>
            {
                JObject message = JObject.Parse(line);
                string type = (string)message["type"];
                if (type == "join" && (string)message["session"] == sessionId)
                {
                    SendFrames((image, ts) => writer.WriteLine(JsonConvert.SerializeObject(
                        new { type = "frame", session = sessionId, ts, data = Convert.ToBase64String(image) })));
                }
                return $"[{message["session"]}] {type} {message["data"] ?? message["tool"]}";
            });
        }

        private static void Print(string route, StreamReader reader, Func<string, string> describe)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lastLine = describe(line);
                    Console.WriteLine($"{route}: {lastLine}");
                }
            }
            catch (IOException) { }
            Console.WriteLine($"{route}: viewer gone");
        }

        private static void SendFrames(Action<byte[], long> send)
        {
            Run(() =>
            {
                try
                {
                    while (true)
                    {
                        send(DrawFrame(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        Thread.Sleep(100);
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            });
        }

        /// <summary>
        /// A 1280×720 JPEG showing the frame number and the last line received.
        /// </summary>
        private static byte[] DrawFrame()
        {
            int n = Interlocked.Increment(ref frameNumber);
            using (var bitmap = new Bitmap(1280, 720))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 28))
            using (var stream = new MemoryStream())
            {
                g.Clear(Color.FromArgb(20, 40 + n % 60, 90));
                g.FillEllipse(Brushes.Orange, n * 8 % 1200, 600, 60, 60);
                g.DrawString($"Stand-in host, frame {n}\nLast received: {lastLine}", font, Brushes.White, 40, 40);
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        private static void Run(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }
    }
}
