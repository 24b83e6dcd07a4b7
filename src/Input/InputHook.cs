using System;
using System.Drawing;
using System.Windows.Forms;
using DraleTor.Network;

namespace DraleTor.Input
{
    /// <summary>
    /// Turns the viewport's mouse events and the window's keys into input packets: the
    /// InputEventType name, then fields separated by '|', e.g. "MouseDown|Left|412|230" or
    /// "KeyDown|65". Mouse positions are in the pixels of the frame shown, not of the control.
    /// </summary>
    public class InputHook : IMessageFilter
    {
        private const int WM_MOUSEWHEEL = 0x020A;

        private PictureBox viewport;

        public event InputEventGeneratedHandler OnInputEventGenerated;

        public InputHook(PictureBox viewport)
        {
            this.viewport = viewport;
            viewport.MouseMove += (s, e) => SendMouse(InputEventType.MouseMove, null, e.Location);
            viewport.MouseDown += (s, e) => SendMouse(InputEventType.MouseDown, e.Button.ToString(), e.Location);
            viewport.MouseUp += (s, e) => SendMouse(InputEventType.MouseUp, e.Button.ToString(), e.Location);
            viewport.MouseDoubleClick += (s, e) => SendMouse(InputEventType.MouseDoubleClick, e.Button.ToString(), e.Location);
            // A PictureBox never holds focus, so the wheel goes to the focused control: the
            // filter takes every wheel turned while the pointer is over the viewport.
            Application.AddMessageFilter(this);
            viewport.Disposed += (s, e) => Application.RemoveMessageFilter(this);
        }

        public void SendKey(Keys key, bool isDown)
        {
            OnInputEventGenerated?.Invoke((isDown ? InputEventType.KeyDown : InputEventType.KeyUp) + "|" + (int)key);
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WM_MOUSEWHEEL) return false;
            Point p = viewport.PointToClient(Cursor.Position);
            if (!viewport.ClientRectangle.Contains(p)) return false;
            SendMouse(InputEventType.MouseWheel, ((short)((long)m.WParam >> 16)).ToString(), p);
            return true;
        }

        /// <summary>
        /// Maps p from the Zoom-scaled, centred image to frame pixels, clamping a point on the
        /// bars to the frame's edge. Before the first frame there is no image and nothing is sent.
        /// </summary>
        private void SendMouse(InputEventType type, string field, Point p)
        {
            Image frame = viewport.Image;
            if (frame == null) return;
            Size client = viewport.ClientSize;
            float scale = Math.Min((float)client.Width / frame.Width, (float)client.Height / frame.Height);
            int x = (int)((p.X - (client.Width - frame.Width * scale) / 2) / scale);
            int y = (int)((p.Y - (client.Height - frame.Height * scale) / 2) / scale);
            x = Math.Max(0, Math.Min(x, frame.Width - 1));
            y = Math.Max(0, Math.Min(y, frame.Height - 1));
            OnInputEventGenerated?.Invoke(type + (field == null ? "" : "|" + field) + "|" + x + "|" + y);
        }
    }
}
