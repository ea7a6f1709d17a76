// The shortest program that shows a reader's live image: LiveView.exe <ip address> <port>
namespace LiveView
{
    using System;
    using System.Net;
    using System.Windows.Forms;
    using Keyence.AR.VncClient.Common;

    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var control = new VncClientControlCommon { Dock = DockStyle.Fill };
            var form = new Form { Text = "LiveView", ClientSize = new System.Drawing.Size(480, 360) };
            form.Controls.Add(control);
            // Both arguments are required, the address first; with fewer, indexing args throws
            // before the form appears, and the port must parse as a short, so at most 32767.
            control.IPAddress = IPAddress.Parse(args[0]);
            control.PortNumber = short.Parse(args[1]);
            control.RegisterHead();
            control.Start();
            // Shows the form and runs its message loop until the form is closed.
            Application.Run(form);
        }
    }
}
