using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DraleTor.Input;
using DraleTor.Network;
using DraleTor.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DraleTor.Tests
{
    /// <summary>
    /// SessionView joined to a PeerManager and a SignalingClient as the start joins them, each
    /// talking to a Loopback the test plays.
    /// </summary>
    public class SessionViewTests : IDisposable
    {
        private readonly Loopback host = new Loopback();
        private readonly Loopback relay = new Loopback();
        private readonly PeerManager peer = new PeerManager();
        private readonly SignalingClient signaling = new SignalingClient();
        private SessionView view;

        public SessionViewTests()
        {
            peer.Start("127.0.0.1", host.Port);
        }

        public void Dispose()
        {
            view?.Dispose();
            host.Dispose();
            relay.Dispose();
        }

        private void Open(bool withRelay)
        {
            if (withRelay)
            {
                signaling.Connect("127.0.0.1", relay.Port, "S1");
                Assert.Equal("S1", RelayData("session"));
            }
            view = new SessionView(peer, "S1", signaling);
            signaling.OnFrameReceived += view.RenderRelayFrame;
            // The pointer is kept off the window, so only the test's own mouse events reach it.
            Cursor.Position = Point.Empty;
            view.Show();
        }

        private T Field<T>(string name)
        {
            return (T)typeof(SessionView).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
        }

        private static void Raise(Control control, string method, object e)
        {
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
        }

        /// <summary>
        /// Runs action while a timer closes the message box it opens.
        /// </summary>
        private void Dismissing(Action action)
        {
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != view).ToList().ForEach(f => f.Close());
                timer.Start();
                action();
            }
        }

        private string RelayData(string key)
        {
            return (string)JObject.Parse(relay.ReadLine())[key];
        }

        [Fact]
        public void KeysGoOverTheRelayWhileConnectedThenOverThePeer()
        {
            Open(true);
            Assert.StartsWith("🌐 CLOUD RELAY: S1", Field<Label>("lblSessionInfo").Text);
            Raise(view, "OnKeyDown", new KeyEventArgs(Keys.F11));
            Raise(view, "OnKeyUp", new KeyEventArgs(Keys.F11));
            Raise(view, "OnKeyDown", new KeyEventArgs(Keys.A));
            Assert.Equal("KeyDown|65", RelayData("data"));

            relay.Dispose();
            Loopback.WaitFor(() => !signaling.IsConnected);
            Raise(view, "OnKeyUp", new KeyEventArgs(Keys.A));
            Assert.Equal("KeyUp|65", host.ReadLine());
            Dismissing(() => Field<ContextMenuStrip>("menuTools").Items[1].PerformClick());
            Assert.Equal("TOOL|sfc", host.ReadLine());
        }

        [Fact]
        public void CadAndToolsGoOverTheRelayAndClosingTellsTheHost()
        {
            Open(true);
            Dismissing(() => Field<Button>("btnCad").PerformClick());
            Assert.Equal("CAD", RelayData("data"));
            Dismissing(() => Field<ContextMenuStrip>("menuTools").Items[2].PerformClick());
            Assert.Equal("dns", RelayData("tool"));
            // Space then Enter, down and up, each on the message loop's path to the focused button.
            var cad = Field<Button>("btnCad");
            cad.Focus();
            Dismissing(() => new[] { Keys.Space, Keys.Space, Keys.Enter, Keys.Enter }.Select((key, i) => Message.Create(cad.Handle, 0x100 + i % 2, (IntPtr)(int)key, IntPtr.Zero)).ToList()
                .ForEach(m => { if (!cad.PreProcessMessage(ref m)) { Raise(cad, "WndProc", m); } }));
            Assert.Equal("KeyDown|32 KeyUp|32 KeyDown|13 KeyUp|13", string.Join(" ", Enumerable.Range(0, 4).Select(i => RelayData("data"))));

            view.Close();
            Assert.Equal("disconnect", RelayData("type"));
            Assert.Null(host.ReadLine());
        }

        [Fact]
        public void RelayFramesShowWithTelemetryAndMouseGoesOutInFramePixels()
        {
            Open(true);
            var viewport = Field<PictureBox>("picViewport");
            view.ClientSize = new Size(1000, 544);
            Assert.Equal(new Size(1000, 500), viewport.ClientSize);
            Raise(viewport, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 300, 100, 0));

            var writer = new StreamWriter(relay.Stream) { AutoFlush = true };
            for (int i = 0; i < 2; i++)
            {
                System.Threading.Thread.Sleep(i * 1000);
                writer.WriteLine(JsonConvert.SerializeObject(new { type = "frame", ts = Loopback.Now - 900, data = Loopback.Png(500, 500) }));
            }
            Loopback.WaitFor(() => viewport.Image != null && Field<Label>("lblRttTelemetry").Text != "18 ms RTT");
            Assert.StartsWith("9", Field<Label>("lblRttTelemetry").Text);

            // The 500×500 frame is centred in the 1000×500 viewport between 250-pixel bars.
            Raise(viewport, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 300, 100, 0));
            Assert.Equal("MouseDown|Left|50|100", RelayData("data"));
            Raise(viewport, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 100, 480, 0));
            Assert.Equal("MouseMove|0|480", RelayData("data"));

            Cursor.Position = viewport.PointToScreen(new Point(900, 20));
            var wheel = Message.Create(IntPtr.Zero, 0x020A, (IntPtr)(-120 << 16), IntPtr.Zero);
            Assert.True(Field<InputHook>("inputHook").PreFilterMessage(ref wheel));
            Assert.Equal("MouseWheel|-120|499|20", RelayData("data"));
        }

        [Fact]
        public void PeerFramesShowWithTelemetryThenSnipAndFullscreen()
        {
            Open(false);
            Assert.StartsWith("🔒 DIRECT P2P: S1", Field<Label>("lblSessionInfo").Text);
            var writer = new BinaryWriter(host.Stream);
            for (int i = 0; i < 2; i++)
            {
                System.Threading.Thread.Sleep(i * 1000);
                byte[] png = Loopback.Png(64, 48);
                writer.Write(png.Length);
                writer.Write(Loopback.Now - 700);
                writer.Write(png);
            }
            Loopback.WaitFor(() => Field<Label>("lblFpsTelemetry").Text == "1 FPS");
            Assert.StartsWith("7", Field<Label>("lblRttTelemetry").Text);
            Assert.Equal(new Size(64, 48), Field<PictureBox>("picViewport").Image.Size);

            Clipboard.Clear();
            Dismissing(() => Field<Button>("btnSnip").PerformClick());
            Assert.True(Clipboard.ContainsImage());

            Raise(view, "OnKeyDown", new KeyEventArgs(Keys.F11));
            Assert.Equal(FormBorderStyle.None, view.FormBorderStyle);
            Field<Button>("btnFullscreen").PerformClick();
            Assert.Equal(FormBorderStyle.Sizable, view.FormBorderStyle);
        }
    }
}
