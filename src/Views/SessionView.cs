/*
 * Shows a remote session in a window: incoming frames are drawn in a zoomed viewport, live
 * telemetry fills the top bar, and local keys, mouse input, Ctrl+Alt+Del and diagnostic tool
 * triggers go back to the host. Each outgoing message uses the cloud relay when the signaling
 * client exists and reports connected at the moment of sending, and otherwise goes to the peer
 * manager. Frames arrive from the peer manager's frame event or from callers of RenderRelayFrame.
 * Both paths hand the image to the UI thread, which swaps it in and disposes the previous one.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DraleTor.Input;
using DraleTor.Network;

namespace DraleTor.Views
{
    public class SessionView : Form
    {
        private PictureBox picViewport;
        private Panel pnlTopBar;
        private Label lblSessionInfo;
        private Label lblFpsTelemetry;
        private Label lblRttTelemetry;
        private Label lblBitrateTelemetry;
        private ComboBox cmbMonitors;
        private Button btnCad;
        private Button btnSnip;
        private Button btnTools;
        private Button btnFullscreen;
        private ContextMenuStrip menuTools;

        /// <summary>
        /// May be null. Every call on it is guarded, so with no peer manager and no connected relay
        /// nothing is sent.
        /// </summary>
        private PeerManager peerManager;
        /// <summary>
        /// Optional. When it is null, every send takes the peer manager path.
        /// </summary>
        private SignalingClient signalingClient;
        private InputHook inputHook;
        /// <summary>
        /// Identifies the remote host in every relay message and in the window title.
        /// </summary>
        private string targetSessionId;
        private bool isFullscreen = false;
        /// <summary>
        /// Saved on entering fullscreen and read only when leaving it, so these hold meaningful
        /// values only while isFullscreen is true.
        /// </summary>
        private FormWindowState prevWindowState;
        private FormBorderStyle prevBorderStyle;

        // Telemetry tracking
        private int frameCount = 0;
        /// <summary>
        /// Used only by RenderRelayFrame, and reset each time a telemetry window of at least one
        /// second closes.
        /// </summary>
        private long totalBytesInSec = 0;
        /// <summary>
        /// Set at construction, so the first telemetry window is measured from when the view was
        /// created, not from the first frame.
        /// </summary>
        private DateTime lastTelemTime = DateTime.UtcNow;

        public SessionView(PeerManager peerManager, string targetSessionId, SignalingClient signalingClient = null)
        {
            this.peerManager = peerManager;
            this.targetSessionId = targetSessionId;
            this.signalingClient = signalingClient;

            // InitializeUI must run first because the bound handlers touch picViewport, the
            // telemetry labels and btnFullscreen, which exist only once the UI is built.
            InitializeUI();
            BindEvents();
        }

        private void InitializeUI()
        {
            this.Text = $"DraleTor Remote Studio — Connected to [{targetSessionId}]";
            this.Size = new Size(1280, 800);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(10, 15, 26);
            this.ForeColor = Color.White;
            // Lets the form's KeyDown and KeyUp handlers see keys before a focused top-bar control
            // does, which is how keystrokes reach the host.
            this.KeyPreview = true;

            // Top bar panel
            pnlTopBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = Color.FromArgb(15, 23, 42),
                Padding = new Padding(10, 6, 10, 6)
            };

            lblSessionInfo = new Label
            {
                Text = (signalingClient != null && signalingClient.IsConnected ? "🌐 CLOUD RELAY: " : "🔒 DIRECT P2P: ") + targetSessionId,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(56, 189, 248),
                Location = new Point(12, 12),
                AutoSize = true
            };
            pnlTopBar.Controls.Add(lblSessionInfo);

            // Placeholder values shown until the first telemetry update arrives.
            lblFpsTelemetry = CreateTelemetryLabel("60 FPS", Color.FromArgb(52, 211, 153), new Point(230, 10));
            lblRttTelemetry = CreateTelemetryLabel("18 ms RTT", Color.FromArgb(245, 158, 11), new Point(310, 10));
            lblBitrateTelemetry = CreateTelemetryLabel("4.5 Mbps", Color.FromArgb(168, 85, 247), new Point(410, 10));
            pnlTopBar.Controls.Add(lblFpsTelemetry);
            pnlTopBar.Controls.Add(lblRttTelemetry);
            pnlTopBar.Controls.Add(lblBitrateTelemetry);

            // Monitor selector
            cmbMonitors = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f),
                Location = new Point(520, 9),
                Width = 190
            };
            cmbMonitors.Items.Add("🖥️ Primary Display (1080p)");
            cmbMonitors.Items.Add("🖥️ Display 2 (Extended)");
            cmbMonitors.SelectedIndex = 0;
            pnlTopBar.Controls.Add(cmbMonitors);

            // Action buttons
            btnCad = CreateActionButton("⚡ Send Ctrl+Alt+Del", new Point(725, 8), 140, Color.FromArgb(239, 68, 68));
            // Sends the literal CAD packet through the same relay-or-peer choice as ordinary
            // input. The confirmation box appears whichever route is taken.
            btnCad.Click += (s, e) =>
            {
                 if (signalingClient != null && signalingClient.IsConnected)
                 {
                     signalingClient.SendRelayInput(targetSessionId, "CAD");
                 }
                 else
                 {
                     peerManager?.SendViewerInput("CAD");
                 }
                 MessageBox.Show("Sent Ctrl+Alt+Del security signal to host.", "Security Signal");
            };
            pnlTopBar.Controls.Add(btnCad);

            btnSnip = CreateActionButton("📸 Snip", new Point(875, 8), 70, Color.FromArgb(59, 130, 246));
            btnSnip.Click += (s, e) =>
            {
                 // Nothing is copied until a first frame has arrived. This click and the frame
                 // swap both run on the UI thread, so a swap cannot dispose the image while it is
                 // being copied.
                 if (picViewport.Image != null)
                 {
                     Clipboard.SetImage(picViewport.Image);
                     MessageBox.Show("Diagnostic screenshot copied to clipboard!", "DraleTor");
                 }
            };
            pnlTopBar.Controls.Add(btnSnip);

            // Tools context menubutton
            menuTools = new ContextMenuStrip();
            // Each item passes a short tool code. RunRemoteTool chooses the route and adds the
            // prefix on the peer path.
            menuTools.Items.Add("🧹 Purge Host Temp & Cache", null, (s, e) => RunRemoteTool("temp"));
            menuTools.Items.Add("🛡️ Run System File Checker (SFC)", null, (s, e) => RunRemoteTool("sfc"));
            menuTools.Items.Add("🌐 Flush Remote DNS Cache", null, (s, e) => RunRemoteTool("dns"));
            menuTools.Items.Add("🔄 Restart Windows Explorer", null, (s, e) => RunRemoteTool("exp"));

            btnTools = CreateActionButton("🛠️ Tools ▾", new Point(955, 8), 85, Color.FromArgb(100, 116, 139));
            // Opens the menu just below the button's bottom edge.
            btnTools.Click += (s, e) => menuTools.Show(btnTools, new Point(0, btnTools.Height));
            pnlTopBar.Controls.Add(btnTools);

            // Fullscreen button
            btnFullscreen = CreateActionButton("⛶ Fullscreen", new Point(1050, 8), 100, Color.FromArgb(115, 103, 240));
            btnFullscreen.Click += (s, e) => ToggleFullscreen();
            pnlTopBar.Controls.Add(btnFullscreen);

            this.Controls.Add(pnlTopBar);

            // Main Viewport canvas
            picViewport = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                SizeMode = PictureBoxSizeMode.Zoom
            };
            this.Controls.Add(picViewport);
            // Docked after the top bar, so it fills the space below the bar instead of lying under it.
            picViewport.BringToFront();

            // Initialize Input hook
            inputHook = new InputHook(picViewport);
            // The route is checked for each packet, so input moves to the relay as soon as it
            // reports connected and falls back to the peer when it does not.
            inputHook.OnInputEventGenerated += (packet) =>
            {
                 if (signalingClient != null && signalingClient.IsConnected)
                 {
                     signalingClient.SendRelayInput(targetSessionId, packet);
                 }
                 else
                 {
                     peerManager?.SendViewerInput(packet);
                 }
            };
        }

        /// <summary>
        /// Can be called from any thread. The view takes ownership of frameImg and disposes it when
        /// the next frame replaces it, so callers must not dispose or reuse it.
        /// </summary>
        public void RenderRelayFrame(Image frameImg, int byteLen, long latencyMs)
        {
            // Frames that arrive after the form or viewport is disposed are dropped without
            // touching the controls.
            if (this.IsDisposed || picViewport.IsDisposed) return;
            // The catch swallows anything BeginInvoke throws, for example when the window handle
            // is not yet created or is destroyed between the disposal check and the call. In that
            // case the frame's telemetry counting is skipped too.
            try
            {
                picViewport.BeginInvoke(new Action(() =>
                {
                     // The old image is read first, the new one assigned, and only then is the old
                     // one disposed, so the PictureBox never holds a disposed image.
                     var oldFrame = picViewport.Image;
                     picViewport.Image = frameImg;
                     oldFrame?.Dispose();
                }));

                // Update diagnostics telemetry
                frameCount++;
                // Counters are updated on the caller's thread, not the UI thread; only the label
                // text goes through BeginInvoke.
                totalBytesInSec += byteLen;
                double secs = (DateTime.UtcNow - lastTelemTime).TotalSeconds;
                // A window closes on the first frame at or after one second, so if frames stop
                // arriving the labels keep their last values.
                if (secs >= 1.0)
                {
                    // Example: 45 frames and 2,359,296 bytes over 1.5 s give fps 30, and mbps =
                    // 2,359,296 × 8 / (1,048,576 × 1.5) = 12.0, because the divisor counts binary
                    // megabits.
                    int fps = (int)(frameCount / secs);
                    double mbps = (totalBytesInSec * 8.0) / (1024.0 * 1024.0 * secs);
                    frameCount = 0;
                    totalBytesInSec = 0;
                    // The next window starts from this reset, so any time the old window ran past
                    // one second is not carried over.
                    lastTelemTime = DateTime.UtcNow;

                    lblFpsTelemetry.BeginInvoke(new Action(() =>
                    {
                        lblFpsTelemetry.Text = $"{fps} FPS";
                        // A latency of zero or less shows 18, the same text the label starts with.
                        lblRttTelemetry.Text = $"{(latencyMs > 0 ? latencyMs : 18)} ms RTT";
                        lblBitrateTelemetry.Text = $"{mbps:F1} Mbps";
                    }));
                }
            }
            catch { }
        }

        private void BindEvents()
        {
            // Subscribe to PeerManager Events
            if (peerManager != null)
            {
                 // Follows the same ownership rule as RenderRelayFrame: the view shows the
                 // received image and later disposes it. No counters are kept here, because
                 // telemetry for this path comes from OnTelemetryUpdated.
                 peerManager.OnFrameReceived += (img, size, lat) =>
                 {
                      if (this.IsDisposed || picViewport.IsDisposed) return;
                      try
                      {
                          picViewport.BeginInvoke(new Action(() =>
                          {
                               var oldFrame = picViewport.Image;
                               picViewport.Image = img;
                               oldFrame?.Dispose();
                          }));
                      }
                      catch { }
                 };

                 // Values arrive already computed and are shown as given, with no fallback for
                 // zero RTT. This handler and RenderRelayFrame write the same labels, and
                 // whichever runs last wins.
                 peerManager.OnTelemetryUpdated += (fps, rtt, mbps) =>
                 {
                      if (this.IsDisposed || lblFpsTelemetry.IsDisposed) return;
                      try
                      {
                          this.BeginInvoke(new Action(() =>
                          {
                               lblFpsTelemetry.Text = $"{fps} FPS";
                               lblRttTelemetry.Text = $"{rtt} ms RTT";
                               lblBitrateTelemetry.Text = $"{mbps:F1} Mbps";
                          }));
                      }
                      catch { }
                 };
            }

            // Global Keyboard hotkeys on Form
            this.KeyDown += (s, e) =>
            {
                 // F11 never reaches the host. KeyDown toggles fullscreen locally and KeyUp skips
                 // it, so the host never gets an unmatched key-up.
                 if (e.KeyCode == Keys.F11)
                 {
                      ToggleFullscreen();
                 }
                 else if (inputHook != null)
                 {
                      inputHook.SendKey(e.KeyCode, true);
                      // Handled, so a focused top-bar control does not act on it too.
                      e.Handled = true;
                 }
            };

            this.KeyUp += (s, e) =>
            {
                 if (inputHook != null && e.KeyCode != Keys.F11)
                 {
                      inputHook.SendKey(e.KeyCode, false);
                      e.Handled = true;
                 }
            };
        }

        private void ToggleFullscreen()
        {
            // The previous window state and border style are saved before they change, so leaving
            // fullscreen restores them exactly, even for a window that was already maximized.
            if (!isFullscreen)
            {
                 prevWindowState = this.WindowState;
                 prevBorderStyle = this.FormBorderStyle;
                 this.FormBorderStyle = FormBorderStyle.None;
                 this.WindowState = FormWindowState.Maximized;
                 isFullscreen = true;
                 btnFullscreen.Text = "❐ Windowed";
            }
            else
            {
                 // Border style is restored before window state, the reverse of the order used
                 // when entering fullscreen.
                 this.FormBorderStyle = prevBorderStyle;
                 this.WindowState = prevWindowState;
                 isFullscreen = false;
                 btnFullscreen.Text = "⛶ Fullscreen";
            }
        }

        private void RunRemoteTool(string toolType)
        {
            // Uses the same route choice as input, but tool codes carry no prefix on the relay and
            // get TOOL| on the peer path. With neither route available, nothing is sent and no
            // message appears.
            if (signalingClient != null && signalingClient.IsConnected)
            {
                signalingClient.SendRelayTool(targetSessionId, toolType);
                MessageBox.Show($"Dispatched diagnostic tool trigger [{toolType}] to remote host over Cloud Grid.", "Diagnostics");
            }
            else if (peerManager != null)
            {
                peerManager.SendViewerInput("TOOL|" + toolType);
                MessageBox.Show($"Dispatched diagnostic tool trigger [{toolType}] to host.", "Diagnostics");
            }
        }

        private Label CreateTelemetryLabel(string text, Color color, Point loc)
        {
            return new Label
            {
                Text = text,
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                ForeColor = color,
                BackColor = Color.FromArgb(30, 41, 59),
                Padding = new Padding(6, 3, 6, 3),
                Location = loc,
                AutoSize = true
            };
        }

        /// <summary>
        /// Every action button shares a fixed 28-pixel height inside the 44-pixel bar and a
        /// borderless flat look; only text, position, width and colour vary.
        /// </summary>
        private Button CreateActionButton(string text, Point loc, int width, Color bg)
        {
            return new Button
            {
                Text = text,
                Location = loc,
                Size = new Size(width, 28),
                BackColor = bg,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Enter is no dialog key here: it clicks no focused button, and KeyDown forwards it.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // keyData includes modifier flags, so only a bare Enter is excluded; Shift+Enter, Tab
            // and other keys still get normal dialog handling.
            return keyData != Keys.Enter && base.ProcessDialogKey(keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The relay is told of the disconnect only while it is connected. The peer manager is
            // stopped in either case, before the base class raises FormClosing.
            if (signalingClient != null && signalingClient.IsConnected)
            {
                signalingClient.SendSessionDisconnect(targetSessionId);
            }
            if (peerManager != null)
            {
                peerManager.Stop();
            }
            base.OnFormClosing(e);
        }
    }
}
