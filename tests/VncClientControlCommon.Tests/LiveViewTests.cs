/*
 * Drives the control against a Reader over a live connection. The first test checks that
 * connecting delivers the served image and that Stop ends the session. The other two check that a
 * port with no reader, and a reader that closes mid-session, each raise ServerCommErrorDetected
 * and leave the control disconnected. Event handlers increment counters, and Viewer.WaitFor checks
 * exact counts.
 */
using System.Drawing;
using Xunit;

namespace Keyence.AR.VncClient.Common.Tests
{
    public class LiveViewTests
    {
        [Fact]
        public void ShowsTheReadersImageUntilStopped()
        {
            using (var reader = new Reader(Reader.Image(false)))
            using (var viewer = new Viewer())
            {
                var connected = 0;
                var rectangleUpdated = 0;
                viewer.Control.ServerConnected += (s, e) => connected++;
                viewer.Control.ImageRectangleUpdated += (s, e) => rectangleUpdated++;

                viewer.Connect(reader);

                // Both counts must equal one at the same time, so a second rectangle update before
                // the check would keep this condition false.
                Assert.True(Viewer.WaitFor(() => connected == 1 && rectangleUpdated == 1));
                Assert.True(viewer.Control.IsConnected);
                Assert.Equal(new Rectangle(0, 0, 320, 240), viewer.Control.ImageRectangle);
                Assert.True(viewer.Shows(new Point(210, 170), Viewer.Dark));
                Assert.True(viewer.Shows(new Point(100, 200), Viewer.Light));

                // Stop leaves IsConnected false at once with no wait, and the head is unregistered
                // only after stopping.
                viewer.Control.Stop();
                Assert.False(viewer.Control.IsConnected);
                viewer.Control.UnregisterHead();
            }
        }

        [Fact]
        public void ReportsAReaderThatIsNotThere()
        {
            using (var viewer = new Viewer())
            {
                var errors = 0;
                viewer.Control.ServerCommErrorDetected += (s, e) => errors++;
                viewer.Control.IPAddress = System.Net.IPAddress.Loopback;
                viewer.Control.PortNumber = Reader.FreePort();
                viewer.Control.Timeout = 1000;
                // RegisterHead comes before Start, the order every test here uses.
                viewer.Control.RegisterHead();
                viewer.Control.Start();

                Assert.True(Viewer.WaitFor(() => errors == 1));
                Assert.False(viewer.Control.IsConnected);
            }
        }

        [Fact]
        public void ReportsAReaderThatGoesAway()
        {
            using (var viewer = new Viewer())
            {
                var errors = 0;
                // The reader is not in a using block because the test disposes it while the viewer
                // is still connected.
                var reader = new Reader(Reader.Image(false));
                viewer.Control.ServerCommErrorDetected += (s, e) => errors++;
                viewer.Connect(reader);
                Assert.True(Viewer.WaitFor(() => viewer.Control.IsConnected));
                // A normal connection must raise no error, so the later count of one comes only
                // from the reader going away.
                Assert.Equal(0, errors);

                reader.Dispose();

                Assert.True(Viewer.WaitFor(() => errors == 1));
                Assert.False(viewer.Control.IsConnected);
            }
        }
    }
}
