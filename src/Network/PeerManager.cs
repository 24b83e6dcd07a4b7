using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace DraleTor.Network
{
    /// <summary>
    /// The direct peer connection to the host over TCP. The host sends each frame as an Int32 byte
    /// length, an Int64 capture time (Unix ms) and that many bytes of PNG or JPEG; the viewer sends
    /// each packet as one UTF-8 line.
    /// </summary>
    public class PeerManager
    {
        private TcpClient client;
        private StreamWriter writer;

        public event FrameReceivedHandler OnFrameReceived;
        public event TelemetryUpdatedHandler OnTelemetryUpdated;

        /// <summary>
        /// Connects, throwing when the host cannot be reached, then reads frames on a background thread.
        /// </summary>
        public void Start(string host, int port)
        {
            client = new TcpClient(host, port);
            writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            new Thread(ReadFrames) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Once the connection is gone nothing is sent, and nothing is thrown.
        /// </summary>
        public void SendViewerInput(string packet)
        {
            try
            {
                writer?.WriteLine(packet);
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        public void Stop()
        {
            client?.Close();
        }

        /// <summary>
        /// Telemetry is averaged over a window of at least one second, as in SessionView.RenderRelayFrame.
        /// The loop ends when the connection closes or a frame cannot be read.
        /// </summary>
        private void ReadFrames()
        {
            int frameCount = 0;
            long totalBytesInSec = 0;
            DateTime lastTelemTime = DateTime.UtcNow;
            try
            {
                var reader = new BinaryReader(client.GetStream());
                while (true)
                {
                    int byteLen = reader.ReadInt32();
                    long latencyMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - reader.ReadInt64();
                    byte[] data = reader.ReadBytes(byteLen);
                    if (data.Length < byteLen) break;
                    OnFrameReceived?.Invoke(Image.FromStream(new MemoryStream(data)), byteLen, latencyMs);

                    frameCount++;
                    totalBytesInSec += byteLen;
                    double secs = (DateTime.UtcNow - lastTelemTime).TotalSeconds;
                    if (secs >= 1.0)
                    {
                        OnTelemetryUpdated?.Invoke((int)(frameCount / secs), latencyMs, (totalBytesInSec * 8.0) / (1024.0 * 1024.0 * secs));
                        frameCount = 0;
                        totalBytesInSec = 0;
                        lastTelemTime = DateTime.UtcNow;
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                client.Close();
            }
        }
    }
}
