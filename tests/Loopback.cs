using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraleTor.Tests
{
    /// <summary>
    /// The far end of one connection, played by a test on 127.0.0.1: the host or the relay.
    /// </summary>
    internal sealed class Loopback : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient client;
        private StreamReader reader;

        public Loopback()
        {
            listener.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public Stream Stream => Accepted().GetStream();

        /// <summary>
        /// The next line the viewer sent, or null once it has closed the connection.
        /// </summary>
        public string ReadLine()
        {
            Accepted();
            return reader.ReadLine();
        }

        private TcpClient Accepted()
        {
            if (client == null)
            {
                client = listener.AcceptTcpClient();
                client.ReceiveTimeout = 5000;
                reader = new StreamReader(client.GetStream());
            }
            return client;
        }

        public void Dispose()
        {
            client?.Close();
            listener.Stop();
        }

        public static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Pumps the UI thread's messages until condition holds, failing after five seconds.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(5);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
