/*
 * Callback signatures for connection status, received frames with their size and latency, outgoing
 * input packets as strings, JSON messages, and fps, RTT and bitrate telemetry.
 */
using System.Drawing;

namespace DraleTor.Network
{
    public delegate void ConnectionStateChangedHandler(bool isConnected, string status);

    public delegate void FrameReceivedHandler(Image frameImage, int frameSizeBytes, long latencyMs);

    public delegate void InputEventGeneratedHandler(string packet);

    public delegate void MessageReceivedHandler(string jsonMessage);

    public delegate void TelemetryUpdatedHandler(int fps, long rttMs, double bitrateMbps);
}
