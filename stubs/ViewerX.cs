// Stand-in for the ActiveX VNC viewer (interop namespaces ViewerX, AxViewerX), which can't run here:
// there is no COM, and Mono's AxHost can't create its window. Written from the control's calls and
// RFC 6143: a VNC client for RFB 3.8, security type None, decoding Raw rectangles only whatever
// Encoding is set. MessageBoxes is kept as set; it shows none.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ViewerX
{
    public enum VNCEncoding { RFB_ULTRA }
    public enum ScreenStretchMode { SSM_NONE, SSM_ASPECT }
}

namespace AxViewerX
{
    using ViewerX;

    /// <summary>
    /// This class derives from Control, unlike an AxImp-generated wrapper, which derives from
    /// AxHost, so it has no ActiveX control behind it and no OCX state.
    /// </summary>
    public class AxCSC_ViewerXControl : Control
    {
        private readonly object _sendLock = new object();
        private TcpClient _client;
        private Stream _stream;
        private Bitmap _screen;
        private bool _connecting;
        private ScreenStretchMode _stretchMode;

        public AxCSC_ViewerXControl() => DoubleBuffered = true;

        public event EventHandler ConnectedEvent;
        public event EventHandler Disconnected;

        public string HostIP { get; set; }
        public int Port { get; set; }
        public bool ViewOnly { get; set; }
        public VNCEncoding Encoding { get; set; }
        public string DisconnectedText { get; set; }
        public string ConnectingText { get; set; }
        public bool MessageBoxes { get; set; }
        public bool Connected { get; private set; }

        public ScreenStretchMode StretchMode
        {
            get => _stretchMode;
            set { _stretchMode = value; Invalidate(); }
        }

        // A GDI bitmap handle of the remote screen; the caller turns it into an Image.
        public long ScreenBitmap { get { lock (_screen) return _screen.GetHbitmap().ToInt64(); } }

        // Remote pixels per viewer pixel: 1, or the largest scale that fits the viewer, keeping the aspect.
        private float ScreenScale => StretchMode == ScreenStretchMode.SSM_ASPECT
            ? Math.Min((float)Width / _screen.Width, (float)Height / _screen.Height) : 1f;

        public void ConnectAsync()
        {
            _connecting = true;
            _client = new TcpClient();
            Invalidate();
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void Disconnect() => _client?.Close();

        public void RequestRefresh() => RequestUpdate(0);

        private void Run()
        {
            try
            {
                _client.Connect(HostIP, Port);
                _stream = _client.GetStream();
                Read(12);
                Send(System.Text.Encoding.ASCII.GetBytes("RFB 003.008\n"));
                if (Array.IndexOf(Read(Read(1)[0]), (byte)1) < 0)
                    return; // the server offers no security type None
                Send(1);
                if (ReadU32() != 0)
                    return;
                Send(1); // ClientInit: shared
                _screen = new Bitmap(ReadU16(), ReadU16(), PixelFormat.Format32bppRgb);
                Read(16);
                Read(ReadU32());
                // SetPixelFormat: 32 bits, depth 24, little endian, true colour, 255 a colour at shifts 16, 8, 0
                Send(0, 0, 0, 0, 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0);
                Send(2, 0, 0, 1, 0, 0, 0, 0); // SetEncodings: Raw
                RequestUpdate(0);
                Connected = true;
                OnUiThread(() => { Invalidate(); ConnectedEvent?.Invoke(this, EventArgs.Empty); });
                while (true)
                {
                    switch (Read(1)[0])
                    {
                        case 0: ReadUpdate(); break;
                        case 1: Read(3); Read(ReadU16() * 6); break; // SetColourMapEntries
                        case 2: break; // Bell
                        case 3: Read(3); Read(ReadU32()); break; // ServerCutText
                        default: return;
                    }
                }
            }
            catch (Exception)
            {
                // A failed connection, Disconnect() or the server's close: the session ends below.
            }
            finally
            {
                _client.Close();
                Connected = _connecting = false;
                OnUiThread(() => { Invalidate(); Disconnected?.Invoke(this, EventArgs.Empty); });
            }
        }

        private void ReadUpdate()
        {
            Read(1);
            for (int n = ReadU16(); n > 0; n--)
            {
                int x = ReadU16(), y = ReadU16(), w = ReadU16(), h = ReadU16();
                ReadU32();
                byte[] pixels = Read(w * h * 4);
                for (int i = 3; i < pixels.Length; i += 4)
                    pixels[i] = 255;
                lock (_screen)
                {
                    BitmapData data = _screen.LockBits(new Rectangle(x, y, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                    for (int row = 0; row < h; row++)
                        Marshal.Copy(pixels, row * w * 4, data.Scan0 + row * data.Stride, w * 4);
                    _screen.UnlockBits(data);
                }
            }
            OnUiThread(Invalidate);
            RequestUpdate(1);
        }

        private void RequestUpdate(byte incremental)
            => Send(3, incremental, 0, 0, 0, 0, (byte)(_screen.Width >> 8), (byte)_screen.Width, (byte)(_screen.Height >> 8), (byte)_screen.Height);

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Connected)
                lock (_screen)
                    e.Graphics.DrawImage(_screen, 0, 0, _screen.Width * ScreenScale, _screen.Height * ScreenScale);
            else
                e.Graphics.DrawString(_connecting ? ConnectingText : DisconnectedText, Font, Brushes.Black, 0, 0);
        }

        protected override void OnMouseMove(MouseEventArgs e) => SendPointer(e);
        protected override void OnMouseDown(MouseEventArgs e) => SendPointer(e);
        protected override void OnMouseUp(MouseEventArgs e) => SendPointer(e);

        private void SendPointer(MouseEventArgs e)
        {
            if (!Connected || ViewOnly)
                return;
            int x = (int)(e.X / ScreenScale), y = (int)(e.Y / ScreenScale);
            MouseButtons b = MouseButtons;
            int mask = ((b & MouseButtons.Left) != 0 ? 1 : 0) | ((b & MouseButtons.Middle) != 0 ? 2 : 0) | ((b & MouseButtons.Right) != 0 ? 4 : 0);
            Send(5, (byte)mask, (byte)(x >> 8), (byte)x, (byte)(y >> 8), (byte)y);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (!Connected || ViewOnly)
                return;
            int key = e.KeyChar < 32 ? 0xff00 + e.KeyChar : e.KeyChar; // X keysyms
            foreach (byte down in new byte[] { 1, 0 })
                Send(4, down, 0, 0, (byte)(key >> 24), (byte)(key >> 16), (byte)(key >> 8), (byte)key);
        }

        private void OnUiThread(Action action)
        {
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { } // the viewer's window is gone
        }

        private void Send(params byte[] message)
        {
            try { lock (_sendLock) _stream.Write(message, 0, message.Length); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { } // the reading thread ends the session
        }

        private byte[] Read(int count)
        {
            var buffer = new byte[count];
            for (int done = 0, n; done < count; done += n)
                if ((n = _stream.Read(buffer, done, count - done)) == 0)
                    throw new EndOfStreamException();
            return buffer;
        }

        private int ReadU16() { byte[] b = Read(2); return b[0] << 8 | b[1]; }
        private int ReadU32() { byte[] b = Read(4); return b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]; }
    }
}
