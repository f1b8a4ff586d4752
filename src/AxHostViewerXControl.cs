using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows.Forms;
using ViewerX;
using AxViewerX;
using Timer = System.Timers.Timer;

namespace VncViewerHost
{
    public partial class AxHostViewerXControl : UserControl, INotifyPropertyChanged
    {
        private readonly Timer _vncRefreshTimer;
        //this serial number can be customize by product.
        private const string SERIAL_NUMBER = "0000-0-0000-000000";
        private AxCSC_ViewerXControl _vncViewer;

        public AxCSC_ViewerXControl VncViewer
        {
            get => _vncViewer;
            private set { _vncViewer = value; OnPropertyChanged(); }
        }

        public AxHostViewerXControl()
        {
            // Refresh every 20000 ms (20 s). The timer starts disabled and runs only between the
            // viewer's connected and disconnected events.
            _vncRefreshTimer = new Timer(20000d) { SynchronizingObject = this };
            InitializeComponent();
            try
            {
                // SynchronizingObject is this control, so Elapsed fires on the UI thread, where the
                // viewer may be used.
                _vncRefreshTimer.Elapsed += (s, e) => VncRefresh();
                VncViewer = new AxCSC_ViewerXControl   { Visible = false };
                // Set ViewOnly to false to enabled keyboard and mouse control
                VncViewer.ViewOnly = false;
                // Disable AutoSize so the viewer won't resize the control to fit the remote screen
                VncViewer.AutoSize = false;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        //use a delegate to report connected event to listener
        public delegate void ConnectEventHandler(IPAddress address);
        public event ConnectEventHandler ConnectedEvent;

        //use a delegate to report disconnected event to listener
        public event EventHandler DisconnectedEvent;

        private void AxHostViewerXControl_Load(object sender, EventArgs args)
        {
            // Load shows the viewer built in the constructor, with its settings; it builds one only
            // if the constructor could not.
            VncViewer = VncViewer ?? new AxCSC_ViewerXControl();
            //double buffer for better performance
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
            //set Runtime license key by reflection
            typeof(AxHost).GetField("licenseKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(VncViewer, "scviewxlickey");

            Controls.Add(VncViewer);
            // Dock Fill below takes precedence over this anchor.
            VncViewer.Anchor = AnchorStyles.None;
            VncViewer.Enabled = true;
            VncViewer.Name = "VNCViewer";
            VncViewer.Dock = DockStyle.Fill;
            VncViewer.TabIndex = 1;
            VncViewer.Visible = true;
            // Set Ultra encoding
            VncViewer.Encoding = VNCEncoding.RFB_ULTRA;
            // Set the disconnected text
            VncViewer.DisconnectedText = "VNC Viewer Disconnected";
            // Set the Connectiong text
            VncViewer.ConnectingText = "VNC Viewer Connecting ...";
            //disable message box
            VncViewer.MessageBoxes = false;
            VncViewer.BringToFront();
            VncViewer.ConnectedEvent += (s, e) =>
            {
                _vncRefreshTimer.Enabled = true;
                // IPAddress.Parse needs a numeric address in HostIP; VncConnect always sets it
                // from an IPAddress, so it parses.
                if (ConnectedEvent != null)
                    ConnectedEvent.Invoke(IPAddress.Parse(VncViewer.HostIP));
            };

            VncViewer.Disconnected += (s, e) =>
            {
                _vncRefreshTimer.Enabled = false;
                // The viewer stays hidden until VncConnect makes it visible again.
                VncViewer.Hide();
                // report disconnected event to listener
                if (DisconnectedEvent != null)
                    DisconnectedEvent.Invoke(s, e);
            };

        }

        /// <summary>
        /// Sets the view only mode.
        /// </summary>
        /// <param name="isViewOnly">if set to <c>true</c> [is view only].</param>
        public void SetViewOnlyMode(bool isViewOnly) => VncViewer.ViewOnly = isViewOnly;

        /// <summary>
        /// Sets the stretch mode.
        /// </summary>
        /// <param name="isAutoScale">if set to <c>true</c> [is automatic scale].</param>
        public void SetStretchMode(bool isAutoScale) 
            => VncViewer.StretchMode = isAutoScale 
                ? ScreenStretchMode.SSM_ASPECT 
                : ScreenStretchMode.SSM_NONE;

        /// <summary>
        /// Vncs the refresh.
        /// </summary>
        public void VncRefresh()
        {
            if (VncViewer.Connected)
            {
                VncViewer.RequestRefresh();
            }
        }

        /// <summary>
        /// Vncs the screenshot.
        /// </summary>
        /// <returns></returns>
        public Bitmap VncScreenshot()
        {
            // Returns null when not connected; the caller owns the returned Bitmap.
            return VncViewer.Connected ? System.Drawing.Image.FromHbitmap((IntPtr)VncViewer.ScreenBitmap) : null;
        }

        /// <summary>
        /// Vncs the connect.
        /// </summary>
        public bool VncConnect(IPEndPoint endPoint, int width, int height)
        {
            // The ActiveX viewer needs a window handle, which exists only after Load has added it
            // to Controls.
            if (!VncViewer.IsHandleCreated)
                return false;
            
            VncViewer.HostIP = endPoint.Address.ToString();
            VncViewer.Port = endPoint.Port;
            VncViewer.Visible = true;
            // Set the size and position of the control
            VncViewer.Location = new System.Drawing.Point(0, 0);
            // Set the size of the control for better performance of successfully capturing the screenshot
            VncViewer.Size = new System.Drawing.Size(width, height-60);
            // Call ConnectAsync to establish a connection to the specified VNC host and port
            VncViewer.ConnectAsync();
            // ConnectAsync returns before the session is up, so this can be false for a connect
            // that later succeeds; ConnectedEvent is the signal to rely on.
            return VncViewer.Connected;
        }

        /// <summary>
        /// Vncs the disconnect.
        /// </summary>
        public void VncDisconnect()
        {
            // The viewer is hidden even when no session is open.
            VncViewer.Hide();
            if(VncViewer.Connected)
                VncViewer.Disconnect();
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called when [property changed].
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
