/*
 * Integration tests for AxHostViewerXControl against a live Xvnc server. xUnit builds a new
 * instance for each test, so each test gets its own server, form and control, and Dispose kills
 * that server. Sh runs shell commands such as xsetroot, xdotool and kill. Pump spins the WinForms
 * message loop until a condition holds or ten seconds pass, so events posted to the UI thread
 * reach the test thread. Connect shows the form and waits for either event, and the facts check
 * loading, connecting, screenshots and refresh, disconnecting and input.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using VncViewerHost;
using Xunit;

// Each test starts Debian's Xvnc on loopback (display :58, port 5958) and puts the control on a shown form.
public class ControlTests : IDisposable
{
    /// <summary>
    /// The None security type matches what the viewer speaks. The 320x240 geometry is half the
    /// 640x480 form, which gives the stretch test a scale of 2.
    /// </summary>
    private readonly Process _xvnc = Process.Start("Xvnc", ":58 -rfbport 5958 -localhost -SecurityTypes None -geometry 320x240 -depth 24");
    private readonly Form _form = new Form { ClientSize = new Size(640, 480) };
    private readonly AxHostViewerXControl _control = new AxHostViewerXControl { Dock = DockStyle.Fill };
    private IPAddress _connected;
    private bool _disconnected;

    public ControlTests()
    {
        // xsetroot prints its errors (folded in by 2>&1) until Xvnc accepts clients on :58, so
        // retrying until the output is empty also waits for the server to start.
        Assert.True(Pump(() => Sh("DISPLAY=:58 xsetroot -solid orange 2>&1") == ""));
        _form.Controls.Add(_control);
        _control.ConnectedEvent += address => _connected = address;
        _control.DisconnectedEvent += (s, e) => _disconnected = true;
    }

    public void Dispose()
    {
        _form.Dispose();
        // Waiting for exit frees display :58 and port 5958 before the next test starts another
        // Xvnc on them.
        Sh("kill " + _xvnc.Id);
        _xvnc.WaitForExit();
    }

    private static string Sh(string command)
    {
        // The command is wrapped in double quotes, so a command containing double quotes would
        // split the shell argument.
        var sh = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        string output = sh.StandardOutput.ReadToEnd();
        sh.WaitForExit();
        return output;
    }

    private static bool Pump(Func<bool> done)
    {
        // The loop polls every 20 ms. The final call to done means a condition that becomes true
        // at the deadline still counts.
        for (var end = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < end; Thread.Sleep(20))
            Application.DoEvents();
        return done();
    }

    private void Connect(int port = 5958)
    {
        _form.Show();
        _control.VncConnect(new IPEndPoint(IPAddress.Loopback, port), 640, 480);
        // Nothing is asserted here, so callers can check which event arrived. Refused connections
        // end with _disconnected set.
        Pump(() => _connected != null || _disconnected);
    }

    private int Colour()
    {
        using (Bitmap shot = _control.VncScreenshot())
            return shot.GetPixel(160, 120).ToArgb();
    }

    // Moves the pointer over the viewer at (x, y) and tells whether Xvnc's pointer reaches (remoteX, remoteY).
    private bool PointerReaches(int x, int y, int remoteX, int remoteY)
    {
        Point p = _control.VncViewer.PointToScreen(new Point(x, y));
        Sh($"xdotool mousemove {p.X} {p.Y}");
        // The trailing space keeps "y:60" from matching "y:600". Without DISPLAY, the first
        // xdotool call moves the local pointer over the form.
        return Pump(() => Sh("DISPLAY=:58 xdotool getmouselocation").StartsWith($"x:{remoteX} y:{remoteY} "));
    }

    [Fact]
    public void LoadPutsViewerIntoTheShownControl()
    {
        string changed = null;
        _control.PropertyChanged += (s, e) => changed = e.PropertyName;
        var built = _control.VncViewer;
        _form.Show();
        Application.DoEvents();
        // Showing the form loads the viewer and raises PropertyChanged for VncViewer. The same
        // instance is kept, fills the client rectangle, and has Ultra encoding and MessageBoxes
        // off.
        Assert.Equal("VncViewer", changed);
        Assert.Same(built, _control.VncViewer);
        Assert.Same(_control, _control.VncViewer.Parent);
        Assert.Equal(_control.ClientRectangle, _control.VncViewer.Bounds);
        Assert.Equal(ViewerX.VNCEncoding.RFB_ULTRA, _control.VncViewer.Encoding);
        Assert.False(_control.VncViewer.MessageBoxes);
    }

    [Fact]
    public void ConnectWorksOnlyOnceShown()
    {
        // Before Show, VncConnect returns false.
        Assert.False(_control.VncConnect(new IPEndPoint(IPAddress.Loopback, 5958), 640, 480));
        Connect();
        Assert.Equal(IPAddress.Loopback, _connected);
    }

    [Fact]
    public void ScreenshotAndRefreshShowTheRemoteScreenWhileConnected()
    {
        _form.Show();
        // While disconnected, VncScreenshot gives null and VncRefresh must not throw.
        Assert.Null(_control.VncScreenshot());
        _control.VncRefresh();
        Connect();
        Assert.True(Pump(() => Colour() == Color.Orange.ToArgb()));
        Assert.Equal(new Size(320, 240), _control.VncScreenshot().Size);
        Sh("DISPLAY=:58 xsetroot -solid blue");
        _control.VncRefresh();
        Assert.True(Pump(() => Colour() == Color.Blue.ToArgb()));
        // The private refresh timer is shortened to 100 ms. The test passes only if Elapsed is
        // raised on the UI thread, which a System.Timers.Timer does only through a
        // SynchronizingObject.
        var timer = (System.Timers.Timer)typeof(AxHostViewerXControl).GetField("_vncRefreshTimer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(_control);
        timer.Interval = 100;
        Thread refreshing = null;
        timer.Elapsed += (s, e) => refreshing = Thread.CurrentThread;
        Assert.True(Pump(() => refreshing == Thread.CurrentThread));
    }

    [Fact]
    public void DisconnectEndsTheSession()
    {
        Connect();
        _control.VncDisconnect();
        Assert.True(Pump(() => _disconnected));
        Assert.Null(_control.VncScreenshot());
        Assert.False(_control.VncViewer.Visible);
    }

    [Fact]
    public void DisconnectedEventComesWhenTheServerEndsOrRefusesTheSession()
    {
        Connect();
        // Killing the server ends the session from the server side.
        Sh("kill " + _xvnc.Id);
        Assert.True(Pump(() => _disconnected));
        _connected = null;
        _disconnected = false;
        // Nothing listens on 5959, so the connection is refused, and the disconnect event must
        // come without a connect event.
        Connect(5959);
        Assert.True(_disconnected);
        Assert.Null(_connected);
    }

    [Fact]
    public void InputReachesTheRemoteScreenUnlessViewOnlyAndFollowsTheStretch()
    {
        Connect();
        _control.SetViewOnlyMode(true);
        // In view-only mode the remote pointer must not reach (30, 40), so this call waits the
        // full ten seconds.
        Assert.False(PointerReaches(30, 40, 30, 40));
        _control.SetViewOnlyMode(false);
        Assert.True(PointerReaches(50, 60, 50, 60));
        _control.SetStretchMode(true);
        // Stretching scales by min(640/320, 480/240) = 2, so the viewer point (200, 100) divides
        // down to the remote point (100, 50).
        Assert.True(PointerReaches(200, 100, 100, 50));
    }
}
