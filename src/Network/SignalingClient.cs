using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraleTor.Network
{
    /// <summary>
    /// The cloud relay: TCP, one JSON object a line, UTF-8. The viewer joins a session and sends
    /// input, tool and disconnect messages; the relay sends the session's frames.
    /// </summary>
    public class SignalingClient
    {
        private TcpClient client;
        private StreamWriter writer;

        /// <summary>
        /// True from a successful Connect until the connection drops or a send fails.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Raised on the reading thread with the image's byte length and its latency.
        /// </summary>
        public event FrameReceivedHandler OnFrameReceived;

        /// <summary>
        /// Connects and joins sessionId, throwing when the relay cannot be reached.
        /// </summary>
        public void Connect(string host, int port, string sessionId)
        {
            client = new TcpClient(host, port);
            writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            IsConnected = true;
            Send(new { type = "join", session = sessionId });
            new Thread(ReadMessages) { IsBackground = true }.Start();
        }

        public void SendRelayInput(string sessionId, string packet)
        {
            Send(new { type = "input", session = sessionId, data = packet });
        }

        public void SendRelayTool(string sessionId, string toolType)
        {
            Send(new { type = "tool", session = sessionId, tool = toolType });
        }

        public void SendSessionDisconnect(string sessionId)
        {
            Send(new { type = "disconnect", session = sessionId });
        }

        private void Send(object message)
        {
            if (!IsConnected) return;
            try
            {
                writer.WriteLine(JsonConvert.SerializeObject(message));
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                IsConnected = false;
            }
        }

        private void ReadMessages()
        {
            try
            {
                var reader = new StreamReader(client.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    JObject message = JObject.Parse(line);
                    if ((string)message["type"] != "frame") continue;
                    byte[] data = Convert.FromBase64String((string)message["data"]);
                    long latencyMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)message["ts"];
                    OnFrameReceived?.Invoke(Image.FromStream(new MemoryStream(data)), data.Length, latencyMs);
                }
            }
            catch (Exception) { }
            finally
            {
                IsConnected = false;
                client.Close();
            }
        }
    }
}
