/*
 * Parses a literal IP address and a port from the command line, then shows an 800 by 600 form
 * filled by the VNC viewer control. It connects once the form is shown, logs the connect and
 * disconnect events to the console, and disconnects when the form closes.
 */
using System;
using System.Net;
using System.Windows.Forms;
using VncViewerHost;

namespace Example
{
    // Hosts AxHostViewerXControl on a window and connects it to the VNC server given as arguments.
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // IPAddress.TryParse accepts only literal addresses, so a host name is rejected with
            // the usage text.
            if (args.Length != 2 || !IPAddress.TryParse(args[0], out IPAddress address) || !int.TryParse(args[1], out int port))
            {
                Console.WriteLine("usage: Example.exe <VNC server address> <port>, e.g. Example.exe 127.0.0.1 5957");
                return 1;
            }
            var form = new Form { Text = "VNC viewer", Width = 800, Height = 600 };
            var viewer = new AxHostViewerXControl { Dock = DockStyle.Fill };
            form.Controls.Add(viewer);
            viewer.ConnectedEvent += ip => Console.WriteLine("Connected to " + ip);
            viewer.DisconnectedEvent += (s, e) => Console.WriteLine("Disconnected");
            // Connecting waits for Shown because VncConnect returns false until the control is
            // shown. The form's client size is passed as the viewer size.
            form.Shown += (s, e) => viewer.VncConnect(new IPEndPoint(address, port), form.ClientSize.Width, form.ClientSize.Height);
            form.FormClosing += (s, e) => viewer.VncDisconnect();
            Application.Run(form);
            return 0;
        }
    }
}
