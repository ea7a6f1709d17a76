/*
 * Drives VncClientControlCommon the way a caller would, against a ReaderStandIn process that
 * serves generated images, and checks what reaches the screen and which events fire. Each test
 * builds a Reader and a Viewer from the harness and connects them. It then polls screen pixels or
 * event counts through Viewer.WaitFor and Viewer.Shows, which keep the message loop running while
 * frames arrive on another thread. With the default 320x240 viewer and 320x240 image, the tests
 * expect the image fitted at ratio 1, so image points and client points coincide. Tests run one at
 * a time because every Viewer uses the same screen area.
 */
using System.Drawing;
using System.Linq;
using System.Net;
using Xunit;

namespace Keyence.AR.VncClient.Common.Tests
{
    /// <summary>What the control does, each through the control as a caller uses it, against the reader stand-in.</summary>
    public class ControlTests
    {
        /// <summary>
        /// Centre of Reader.Square (180, 140, 60, 60): 180 + 30 = 210 and 140 + 30 = 170; at fit
        /// ratio 1 it is also a client point.
        /// </summary>
        private static readonly Point SquareCenter = new Point(210, 170);

        [Fact]
        public void BinningKeepsTheWholeImageInView()
        {
            using (var reader = new Reader(Reader.Image(false)))
            using (var viewer = new Viewer())
            {
                var rectangleUpdated = 0;
                viewer.Control.ImageRectangleUpdated += (s, e) => rectangleUpdated++;
                viewer.Connect(reader);
                // The first frame sets the image size, which should update the image rectangle
                // exactly once.
                Assert.True(Viewer.WaitFor(() => rectangleUpdated == 1));
                Assert.Equal(new RectangleF(0, 0, 320, 240), viewer.Control.ViewportArea);

                viewer.Control.BinningType = VncImageBinningType.Binning2;
                Viewer.Pump(300);

                Assert.Equal(2, viewer.Control.BinningRatio);
                Assert.Equal(new Size(320, 240), viewer.Control.ImageSize);
                Assert.Equal(1, rectangleUpdated);
                Assert.True(viewer.Shows(SquareCenter, Viewer.Dark));
                // A point four pixels from the bottom-right corner is still light background, so
                // the half-size frame fills the control rather than a corner of it.
                Assert.True(viewer.Shows(new Point(316, 236), Viewer.Light));
            }
        }

        [Fact]
        public void OverlaysShowAndHide()
        {
            using (var reader = new Reader(Reader.Image(true)))
            using (var viewer = new Viewer())
            {
                viewer.Connect(reader);
                // The square's left edge at its centre height, (180, 170), where the test expects
                // the green code frame over the dark square.
                var frameEdge = new Point(Reader.Square.Left, SquareCenter.Y);
                var centerLine = new Point(159, 100);
                Assert.True(viewer.Shows(frameEdge, Viewer.Green));
                // The test expects red between 100 and 160 at (159, 100) while DrawRectangleOnly
                // is on, and plain light background there once it is off.
                Assert.True(viewer.Shows(centerLine, c => c.R > 100 && c.R < 160));
                // Waits for strong red pixels in the top-left area that RedReadoutPixels scans,
                // which this test ties to DisplayFps.
                Assert.True(Viewer.WaitFor(() => RedReadoutPixels(viewer) > 0));

                viewer.Control.DisplayCodeFrame = false;
                viewer.Control.DrawRectangleOnly = false;
                viewer.Control.DisplayFps = false;

                // With the overlays off, the same points show the image itself: the dark square
                // and the light background.
                Assert.True(viewer.Shows(frameEdge, Viewer.Dark));
                Assert.True(viewer.Shows(centerLine, Viewer.Light));
                Assert.True(Viewer.WaitFor(() => RedReadoutPixels(viewer) == 0));
            }
        }

        [Fact]
        public void CallersPainterDrawsWhileEnabled()
        {
            using (var viewer = new Viewer())
            using (var painter = new BoxPainter())
            {
                var infoLayerCalls = 0;
                viewer.Control.UpdateView += painter.OnUpdateView;
                viewer.Control.UpdateViewInfoLayer += (s, e) => infoLayerCalls++;
                var box = new Point(15, 205);

                // No reader is connected here, so Repaint alone has to call both the caller's
                // UpdateView handler and the info-layer handler.
                viewer.Control.Repaint();
                // (15, 205) lies inside the 20x20 box that BoxPainter fills from (10, 200).
                Assert.True(viewer.Shows(box, c => c.ToArgb() == Color.Magenta.ToArgb()));
                Assert.True(infoLayerCalls > 0);

                painter.Enabled = false;
                viewer.Control.Repaint();
                // With the painter disabled, the box point shows the blue background that the
                // tests expect wherever no image is drawn.
                Assert.True(viewer.Shows(box, c => c.ToArgb() == Color.Blue.ToArgb()));
            }
        }

        [Fact]
        public void ZoomsAndPansWithinTheImage()
        {
            using (var reader = new Reader(Reader.Image(false)))
            using (var viewer = new Viewer())
            {
                viewer.Connect(reader);
                Assert.True(viewer.Shows(SquareCenter, Viewer.Dark));
                var control = viewer.Control;

                // Scale 2 about the image centre (160, 120) leaves a 160x120 viewport, half the
                // image each way: 160 - 80 = 80 and 120 - 60 = 60.
                control.SetScale(VncDisplayScale.DisplayScale2, new Point(160, 120));

                Assert.Equal(2f, control.GetRatioToControl(control.VncDisplayScale));
                Assert.Equal(new RectangleF(80, 60, 160, 120), control.ViewportArea);
                // Client (300, 230) now maps to image (80 + 300 / 2, 60 + 230 / 2) = (230, 175),
                // inside the square, so it is dark.
                Assert.True(viewer.Shows(new Point(300, 230), Viewer.Dark));

                // A client move of (-40, 20) at ratio 2 shifts the viewport by (-20, 10) image
                // pixels, from (80, 60) to (60, 70).
                control.MoveViewportAreaClientCoord(new Point(-40, 20));
                Assert.Equal(new RectangleF(60, 70, 160, 120), control.ViewportArea);
                // The test expects a far move to be clamped so the viewport stays inside the
                // 320x240 image: x to 320 - 160 = 160 and y to 0.
                control.MoveViewportAreaImageCoord(new PointF(1000, -1000));
                Assert.Equal(new RectangleF(160, 0, 160, 120), control.ViewportArea);

                control.ResetViewport();
                Assert.Equal(VncDisplayScale.DisplayScaleFit, control.VncDisplayScale);
                Assert.Equal(new RectangleF(0, 0, 320, 240), control.ViewportArea);
                // Back at fit ratio 1, (300, 230) is image (300, 230), outside the square, so it
                // is light again.
                Assert.True(viewer.Shows(new Point(300, 230), Viewer.Light));
            }
        }

        [Fact]
        public void MapsAClickToAnImagePixel()
        {
            using (var reader = new Reader(Reader.Image(false)))
            using (var viewer = new Viewer(400, 240))
            {
                // Before any frame there is no image, and the conversion is expected to give
                // PointF.Empty.
                Assert.Equal(PointF.Empty, viewer.Control.ConvertClientToImage(new Point(250, 170)));

                viewer.Connect(reader);
                Assert.True(viewer.Shows(new Point(250, 170), Viewer.Dark));

                // In a 400x240 control the 320x240 image fits at ratio 1, with the spare 80
                // columns split so the image starts at x 40; client (250, 170) is therefore image
                // (210, 170), the square's centre.
                Assert.Equal(new PointF(210, 170), viewer.Control.ConvertClientToImage(new Point(250, 170)));
            }
        }

        [Fact]
        public void RotatesImageAndCodeFrameByQuarterTurns()
        {
            using (var reader = new Reader(Reader.Image(true)))
            using (var viewer = new Viewer())
            {
                var rotateAngle = new RotateAngle();
                // The same RotateAngle object is set before connecting and turned later, and the
                // test repaints after each turn so the change shows.
                viewer.Control.SetRotateAngle(rotateAngle);
                viewer.Connect(reader);
                Assert.True(viewer.Shows(SquareCenter, Viewer.Dark));

                // 90 degrees clockwise: 240x320 fitted at ratio 0.75 from x 70; (x, y) shows at (70 + (240 - y) * 0.75, x * 0.75).
                rotateAngle.RotateImage();
                viewer.Control.Repaint();

                // SquareCenter (210, 170) by the rule above: 70 + (240 - 170) * 0.75 = 122.5 and
                // 210 * 0.75 = 157.5.
                Assert.True(viewer.Shows(new Point(122, 157), Viewer.Dark));
                // Client (210, 170) maps back to image point (about 227, 53), which is outside the
                // square and so light.
                Assert.True(viewer.Shows(SquareCenter, Viewer.Light));
                // The square's bottom edge, y 200, lands at x 70 + 40 * 0.75 = 100, where the test
                // expects the green code frame.
                Assert.True(viewer.Shows(new Point(100, 157), Viewer.Green));

                // Three more quarter turns make four in all, a full turn, so the square is back at
                // its centre.
                rotateAngle.RotateImage();
                rotateAngle.RotateImage();
                rotateAngle.RotateImage();
                viewer.Control.Repaint();
                Assert.True(viewer.Shows(SquareCenter, Viewer.Dark));
            }
        }

        [Fact]
        public void SavesClearsAndShowsAgainAStillImage()
        {
            using (var reader = new Reader(Reader.Image(false)))
            using (var viewer = new Viewer())
            {
                var alternateUpdated = 0;
                viewer.Control.AlternateImageUpdated += (s, e) => alternateUpdated++;
                // This is set before connecting, so the first frames already raise
                // AlternateImageUpdated.
                viewer.Control.IsEnabledGetAlternateImage = true;
                viewer.Connect(reader);
                Assert.True(Viewer.WaitFor(() => alternateUpdated > 0));
                Assert.True(viewer.Shows(SquareCenter, Viewer.Dark));
                // Kept as the still image to restore below.
                var still = viewer.Control.GetAlternateImage();
                // Stopping first means no later frame replaces the cleared or restored image.
                viewer.Control.Stop();

                viewer.Control.ImageClear();
                // With no image, the control shows its blue background and GetAlternateImage has
                // nothing to return.
                Assert.True(viewer.Shows(SquareCenter, c => c.ToArgb() == Color.Blue.ToArgb()));
                Assert.Null(viewer.Control.GetAlternateImage());

                viewer.Control.SetAlternateImage(still);
                Assert.True(viewer.Shows(SquareCenter, Viewer.Dark));
            }

            // A control with no window yet drops the notice and keeps its connection.
            using (var reader = new Reader(Reader.Image(false)))
            using (var hidden = new VncClientControlCommon { IsEnabledGetAlternateImage = true, IPAddress = IPAddress.Loopback, PortNumber = reader.Port })
            {
                Assert.True(hidden.RegisterHead());
                Assert.True(hidden.Start());
                // Waits for the first frame's size, then lets more frames arrive before checking
                // that the connection held.
                Assert.True(Viewer.WaitFor(() => hidden.ImageSize.Width > 0));
                Viewer.Pump(200);

                Assert.True(hidden.IsConnected);
            }
        }

        [Fact]
        public void MakesABlankImageWithoutAReader()
        {
            using (var viewer = new Viewer())
            {
                // At Binning2 the stub library holds a black 320x240 bitmap, while ImageSize and
                // the viewport stay in full 640x480 image pixels; the 320x240 control shows the
                // image at ratio 0.5.
                viewer.Control.MakeBlankImage(new Rectangle(0, 0, 640, 480), VncImageBinningType.Binning2);

                Assert.Equal(new Size(640, 480), viewer.Control.ImageSize);
                Assert.Equal(new RectangleF(0, 0, 640, 480), viewer.Control.ViewportArea);
                Assert.True(viewer.Shows(SquareCenter, c => c.ToArgb() == Color.Black.ToArgb()));
            }
        }

        [Fact]
        public void ReportsDecodeSuccessOnlyForImagesWithCodes()
        {
            foreach (var withCode in new[] { false, true })
            {
                using (var reader = new Reader(Reader.Image(withCode)))
                using (var viewer = new Viewer())
                {
                    var decoded = 0;
                    viewer.Control.DecodeSucceededImageReceived += (s, e) => decoded++;
                    viewer.Connect(reader);
                    Assert.True(viewer.Shows(SquareCenter, Viewer.Dark));
                    Viewer.Pump(200);

                    Assert.Equal(withCode, decoded > 0);
                }
            }
        }

        [Fact]
        public void StreamSettingsReachTheReadout()
        {
            using (var reader = new Reader(Reader.Image(false)))
            using (var viewer = new Viewer())
            {
                VncClientLibInfo info = null;
                viewer.Control.UpdateViewInfoLayer += (s, e) => info = e.VncLibInfo;
                viewer.Control.ImageFormat = VncImageFormat.Jpeg;
                viewer.Control.ImageQuality = 50;
                viewer.Control.IsEnablePullMode = true;
                viewer.Control.PullTimeSpan = 300;
                // The test expects InitializeProtocol to fail until MaxImageAreaSize is set and to
                // succeed afterwards.
                Assert.False(viewer.Control.InitializeProtocol(default(VncProtocolType)));
                viewer.Control.MaxImageAreaSize = new Size(320, 240);
                Assert.True(viewer.Control.InitializeProtocol(default(VncProtocolType)));
                viewer.Connect(reader);

                // Waits until the info layer reports a nonzero Fps; the stub library needs at
                // least two timed frames before it reports one.
                Assert.True(Viewer.WaitFor(() => info != null && info.Fps > 0));
                Assert.Equal(VncImageFormat.Jpeg, info.ImageFormat);
                Assert.Equal(50, info.ImageQuality);
                Assert.True(info.IsEnablePullMode);
                // Pull mode waits PullTimeSpan before each request, so 300 ms allows at most about
                // 1000 / 300 = 3.3 frames a second.
                Assert.True(info.Fps < 4);

                viewer.Control.SetVisibleDraw(false);
                // With drawing turned off, the square's place shows the blue background.
                Assert.True(viewer.Shows(SquareCenter, c => c.ToArgb() == Color.Blue.ToArgb()));
            }
        }

        [Fact]
        public void PaintCompletedIsSetAfterRepaint()
        {
            using (var viewer = new Viewer())
            {
                viewer.Control.Repaint();
                // The test expects Repaint only to ask for a paint, so the event is not set yet;
                // it becomes set once the message loop has painted.
                Assert.False(viewer.Control.PaintCompleted.WaitOne(0));

                Assert.True(Viewer.WaitFor(() => viewer.Control.PaintCompleted.WaitOne(0)));
            }
        }

        /// <summary>
        /// Counts strong red pixels (red above 200, green and blue under 60) in the top-left 150x85
        /// area; index i walks it row by row, with x = i % 150 and y = i / 150, over 12750 pixels
        /// in all.
        /// </summary>
        private static int RedReadoutPixels(Viewer viewer)
        {
            using (var shot = viewer.Screenshot())
            {
                return Enumerable.Range(0, 150 * 85).Select(i => shot.GetPixel(i % 150, i / 150)).Count(c => c.R > 200 && c.G < 60 && c.B < 60);
            }
        }

        /// <summary>
        /// A caller's painter that fills a magenta 20x20 box at client (10, 200) on each view
        /// update while it is enabled.
        /// </summary>
        private sealed class BoxPainter : VncClientControlDrawBase
        {
            protected override void OnUpdateViewImpl(object sender, VncClientControlDrawEventArgs e)
            {
                e.Graphics.FillRectangle(Brushes.Magenta, 10, 200, 20, 20);
            }
        }
    }
}
