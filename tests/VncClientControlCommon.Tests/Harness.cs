/*
 * Test harness shared by the control tests. Reader runs ReaderStandIn.exe under mono as a child
 * process on a free loopback port, serving bitmap files it generates. Viewer hosts one docked
 * VncClientControlCommon in a borderless form at the screen's top-left and reads the control's
 * pixels back from the screen. Frames reach the screen through the WinForms message loop, so
 * WaitFor and Pump run that loop by hand while polling a condition. The assembly attribute turns
 * off xunit parallelization, because every Viewer covers the same screen area and one test's
 * screenshots would otherwise capture another test's form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Keyence.AR.VncClient.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Keyence.AR.VncClient.Common.Tests
{
    /// <summary>The reader stand-in, started on a free loopback port with images the test makes.</summary>
    internal sealed class Reader : IDisposable
    {
        /// <summary>The code square of every test image, in image pixels.</summary>
        public static readonly Rectangle Square = new Rectangle(180, 140, 60, 60);

        /// <summary>
        /// The mono child process; Dispose ends it.
        /// </summary>
        private readonly Process _process;

        public Reader(params string[] frames)
        {
            Port = FreePort();
            _process = Process.Start(new ProcessStartInfo("mono", "ReaderStandIn.exe " + Port + " " + string.Join(" ", frames))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            });
            _process.StandardOutput.ReadLine();
        }

        public short Port { get; private set; }

        /// <summary>A test image path: light, with a dark square; "@corners" of the square when withCode.</summary>
        public static string Image(bool withCode, int width = 320, int height = 240)
        {
            // Every call writes a new temp file with a unique name, so tests never share an image.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bmp");
            using (var image = new Bitmap(width, height))
            using (var g = Graphics.FromImage(image))
            {
                // Background 220 per channel sums to 660, which Viewer.Light accepts; the square
                // at 20 per channel sums to 60, which Viewer.Dark accepts.
                g.Clear(Color.FromArgb(220, 220, 220));
                g.FillRectangle(new SolidBrush(Color.FromArgb(20, 20, 20)), Square);
                image.Save(path, ImageFormat.Bmp);
            }

            // The corners run clockwise from the top-left, so the default square gives
            // path@180,140,240,140,240,200,180,200.
            return withCode ? string.Format("{0}@{1},{2},{3},{2},{3},{4},{1},{4}", path, Square.Left, Square.Top, Square.Right, Square.Bottom) : path;
        }

        /// <summary>
        /// Picks random ports in 20000 to 31999 until one can be bound on loopback, releases it and
        /// returns it; every value fits a short.
        /// </summary>
        public static short FreePort()
        {
            var random = new Random();
            while (true)
            {
                var port = random.Next(20000, 32000);
                try
                {
                    var listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                    return (short)port;
                }
                catch (SocketException)
                {
                }
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }

            _process.WaitForExit();
        }
    }

    /// <summary>A shown form holding one docked control of the image's size, as a caller puts it.</summary>
    internal sealed class Viewer : IDisposable
    {
        private readonly Form _form;

        /// <summary>
        /// The default size matches Reader.Image's default, so the image fits at ratio 1.
        /// </summary>
        public Viewer(int width = 320, int height = 240)
        {
            // No border and a manual position at the origin keep the client area at a fixed place
            // on screen, covering the same spot in every test.
            _form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = Point.Empty, ClientSize = new Size(width, height) };
            Control = new VncClientControlCommon { Dock = DockStyle.Fill };
            _form.Controls.Add(Control);
            _form.Show();
            // Lets the form show and paint once before any test reads pixels.
            Pump(200);
        }

        public VncClientControlCommon Control { get; private set; }

        /// <summary>
        /// RegisterHead comes before Start, with the address and port already set; each call's
        /// failure fails the test.
        /// </summary>
        public void Connect(Reader reader)
        {
            Control.IPAddress = IPAddress.Loopback;
            Control.PortNumber = reader.Port;
            Assert.True(Control.RegisterHead());
            Assert.True(Control.Start());
        }

        /// <summary>Runs the message loop until condition holds; false after timeout.</summary>
        public static bool WaitFor(Func<bool> condition, int timeout = 5000)
        {
            // The condition is checked before any pumping, so one that already holds returns true
            // at once; otherwise it is polled about every 20 ms, for 5 s by default.
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > timeout)
                {
                    return false;
                }

                Pump(20);
            }

            return true;
        }

        /// <summary>
        /// The loop is a do-while, so even Pump(0) makes one pass through the messages.
        /// </summary>
        public static void Pump(int milliseconds)
        {
            var clock = Stopwatch.StartNew();
            do
            {
                // As a message loop does: the queued messages, then Idle once the queue is empty.
                Application.DoEvents();
                Application.RaiseIdle(EventArgs.Empty);
                Thread.Sleep(5);
            }
            while (clock.ElapsedMilliseconds < milliseconds);
        }

        /// <summary>Waits until the screen shows, at point, a pixel that matches.</summary>
        public bool Shows(Point point, Func<Color, bool> match)
        {
            // Retries with a fresh screenshot until the pixel matches or WaitFor times out, so a
            // frame still in flight gets time to arrive.
            return WaitFor(() =>
            {
                using (var shot = Screenshot())
                {
                    return match(shot.GetPixel(point.X, point.Y));
                }
            });
        }

        /// <summary>
        /// Copies the control's area straight from the screen, so only what is actually visible
        /// there is seen; the caller disposes the bitmap.
        /// </summary>
        public Bitmap Screenshot()
        {
            var shot = new Bitmap(Control.Width, Control.Height);
            using (var g = Graphics.FromImage(shot))
            {
                g.CopyFromScreen(Control.PointToScreen(Point.Empty), Point.Empty, Control.Size);
            }

            return shot;
        }

        /// <summary>
        /// The colour sum separates the test images' square (60) from their background (660), with
        /// room left for scaling and JPEG shifts.
        /// </summary>
        public static bool Dark(Color c)
        {
            return c.R + c.G + c.B < 150;
        }

        public static bool Light(Color c)
        {
            return c.R + c.G + c.B > 500;
        }

        /// <summary>
        /// Matches saturated green, as the tests expect for the code frame.
        /// </summary>
        public static bool Green(Color c)
        {
            return c.G > 200 && c.R < 100 && c.B < 100;
        }

        /// <summary>
        /// Pumping after disposal lets the form's closing messages run before the next test takes
        /// the screen area.
        /// </summary>
        public void Dispose()
        {
            _form.Dispose();
            Pump(50);
        }
    }
}
