/*
 * Pins down with fixed numbers the pure rules under the control. These are CoordinateConverter's
 * scale ratios, draw areas, point mapping at each quarter turn, and rectangle normalising and
 * trimming, along with RotateAngle's four-step cycle. They also cover the shared registration
 * count that decides when the socket layer is finished, and the Print helpers' trace output. Most
 * tests build a VncClientControlCommon only so VncClientControlDisplayInfo can read its size and
 * scale, so the expected values follow from the control's Size and the image size.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using Xunit;

namespace Keyence.AR.VncClient.Common.Tests
{
    /// <summary>The rules the control rests on: coordinate mapping, rotation and the socket layer's count.</summary>
    public class RuleTests
    {
        /// <summary>
        /// At 320x240 the control sizes used below give ratios of 1, 0.75 and 2.
        /// </summary>
        private static readonly Size ImageSize = new Size(320, 240);

        [Fact]
        public void FitRatioKeepsTheWholeImageAndCentresIt()
        {
            // Fit takes the smaller ratio: 800/1600 = 0.5 against 600/800 = 0.75. The resulting
            // 800x400 area is centred, leaving (600 - 400) / 2 = 100 above it.
            Assert.Equal(0.5f, CoordinateConverter.GetRatioToControl(new Size(1600, 800), new Size(800, 600), VncDisplayScale.DisplayScaleFit));
            Assert.Equal(new RectangleF(0, 100, 800, 400), CoordinateConverter.CalcDrawArea(new Size(1600, 800), new Size(800, 600), VncDisplayScale.DisplayScaleFit));
            // A fixed quarter scale gives 400x200, centred at ((800 - 400) / 2, (600 - 200) / 2) =
            // (200, 200). At 2x the 3200x1600 image overflows, and the area is the whole control.
            Assert.Equal(new RectangleF(200, 200, 400, 200), CoordinateConverter.CalcDrawArea(new Size(1600, 800), new Size(800, 600), VncDisplayScale.DisplayScale025));
            Assert.Equal(new RectangleF(0, 0, 800, 600), CoordinateConverter.CalcDrawArea(new Size(1600, 800), new Size(800, 600), VncDisplayScale.DisplayScale2));
        }

        [Fact]
        public void MapsImagePointsToTheClientAtEachQuarterTurn()
        {
            using (var control = new VncClientControlCommon { Size = new Size(400, 240) })
            {
                var info = new VncClientControlDisplayInfo(control);
                var point = new PointF(210, 170);

                // Fit ratio is min(400/320, 240/240) = 1, so the image sits (400 - 320) / 2 = 40
                // in from the left and only x moves.
                Assert.Equal(new PointF(250, 170), CoordinateConverter.ConvertImageToClient(point, ImageSize, info));
                Assert.Equal(new PointF(210, 170), CoordinateConverter.ConvertClientToImage(new Point(250, 170), ImageSize, info));
                // Turned 90 degrees the image is 240x320, fitted at 0.75 as 180x240 and centred at
                // x = 110. The point (210, 170) becomes (240 - 170, 210) = (70, 210), scales to
                // (52.5, 157.5), then gains 110 in x.
                Assert.Equal(new PointF(162.5f, 157.5f), CoordinateConverter.ConvertImageToClient(point, ImageSize, info, RotateFlipType.Rotate90FlipNone));
                // Half a turn maps to (320 - 210, 240 - 170) = (110, 70) at ratio 1, then x gains
                // the 40 offset.
                Assert.Equal(new PointF(150, 70), CoordinateConverter.ConvertImageToClient(point, ImageSize, info, RotateFlipType.Rotate180FlipNone));
                // Three quarters maps to (170, 320 - 210) = (170, 110), which is scaled by 0.75
                // and shifted 110 in x.
                Assert.Equal(new PointF(237.5f, 82.5f), CoordinateConverter.ConvertImageToClient(point, ImageSize, info, RotateFlipType.Rotate270FlipNone));
                // Any flip is outside the mapping and gives PointF.Empty.
                Assert.Equal(PointF.Empty, CoordinateConverter.ConvertImageToClient(point, ImageSize, info, RotateFlipType.RotateNoneFlipX));
            }

            // Zoomed 2x on the bottom right: viewport (160, 120, 160, 120), past a 200x150 image's edges, is taken as (40, 30) like frames.
            using (var zoomed = new VncClientControlCommon { Size = ImageSize })
            {
                zoomed.MakeBlankImage(new Rectangle(Point.Empty, ImageSize), VncImageBinningType.Binning1);
                zoomed.SetScale(VncDisplayScale.DisplayScale2, new Point(320, 240));
                var info = new VncClientControlDisplayInfo(zoomed);
                var image = new Size(200, 150);

                var frame = CoordinateConverter.CalcDrawFrameRectangle(new RectangleF(100, 100, 20, 20), image, new Rectangle(Point.Empty, image), info);
                // (100 - 40) * 2 = 120 and (100 - 30) * 2 = 140.
                Assert.Equal(new PointF(120, 140), frame.Location);
                // A frame's corner must land exactly where the same image point is mapped.
                Assert.Equal(frame.Location, CoordinateConverter.ConvertImageToClient(new PointF(100, 100), image, info));
            }
        }

        [Fact]
        public void NormalizeShiftsARectangleIntoTheImageWithoutShrinkingIt()
        {
            // A rectangle past the right edge moves left to 320 - 50 = 270, and one above the top
            // moves down to 0; its size never changes.
            Assert.Equal(new RectangleF(270, 0, 50, 50), CoordinateConverter.NormalizeRectangle(new RectangleF(300, -10, 50, 50), ImageSize));
            // Wider than the image, it is aligned on the right edge at 320 - 400 = -80, leaving x
            // negative rather than shrinking the width.
            Assert.Equal(new RectangleF(-80, 0, 400, 100), CoordinateConverter.NormalizeRectangle(new RectangleF(0, 0, 400, 100), ImageSize));
        }

        [Fact]
        public void TrimingAreaWidensAboutTheViewportAndIsClippedToTheImage()
        {
            var image = new RectangleF(0, 0, 320, 240);
            Assert.Equal(new Rectangle(0, 0, 320, 240), CoordinateConverter.CalcTrimingArea(image, image));
            // The viewport is doubled about its centre (150, 120), giving 200x160 from (50, 40).
            Assert.Equal(new Rectangle(50, 40, 200, 160), CoordinateConverter.CalcTrimingArea(image, new RectangleF(100, 80, 100, 80)));
            // Doubled about (50, 40) it would start at (-50, -40), and clipping to the image keeps
            // (0, 0) to (150, 120).
            Assert.Equal(new Rectangle(0, 0, 150, 120), CoordinateConverter.CalcTrimingArea(image, new RectangleF(0, 0, 100, 80)));
        }

        [Fact]
        public void DrawFrameRectangleTurnsANegativeSizeAndScales()
        {
            using (var control = new VncClientControlCommon { Size = new Size(640, 480) })
            {
                var info = new VncClientControlDisplayInfo(control);

                // The negative size is turned first into (30, 30, 20, 10), then scaled by 640 /
                // 320 = 2 with no offset.
                var frame = CoordinateConverter.CalcDrawFrameRectangle(new RectangleF(50, 40, -20, -10), ImageSize, new Rectangle(Point.Empty, ImageSize), info);

                Assert.Equal(new RectangleF(60, 60, 40, 20), frame);
            }
        }

        [Fact]
        public void UnknownScaleGivesNoRatio()
        {
            var unknown = (VncDisplayScale)99;
            // An unknown scale yields ratio 0 instead of throwing, while GetVncDisplayScale throws
            // for the same value.
            Assert.Equal(0f, CoordinateConverter.GetRatioToControl(ImageSize, ImageSize, unknown));
            Assert.Throws<ArgumentOutOfRangeException>(() => CoordinateConverter.GetVncDisplayScale(unknown));
        }

        [Fact]
        public void RotateAngleComesBackAfterFourTurns()
        {
            var rotateAngle = new RotateAngle();
            var empty = new EmptyRotateAngle();
            foreach (var degree in new[] { 90f, 180f, 270f, 0f })
            {
                // Each turn adds 90 degrees and the fourth wraps to 0, while EmptyRotateAngle
                // ignores turns and stays at 0.
                rotateAngle.RotateImage();
                empty.RotateImage();
                Assert.Equal(degree, rotateAngle.GetDegree());
                Assert.Equal(0f, empty.GetDegree());
            }

            Assert.Equal(RotateFlipType.RotateNoneFlipNone, rotateAngle.RotateFlipType);
            Assert.Equal(RotateFlipType.RotateNoneFlipNone, empty.RotateFlipType);
        }

        [Fact]
        public void SocketLayerIsFinishedOnlyByTheLastRegisteredControl()
        {
            using (var first = new VncClientControlCommon())
            using (var last = new VncClientControlCommon { IPAddress = IPAddress.Loopback, PortNumber = Reader.FreePort() })
            {
                var client = new VncClientLib { IPAddress = IPAddress.Loopback, PortNumber = Reader.FreePort() };
                client.RegisterHead();
                // Registration fails while the control has no address and port set.
                Assert.False(first.RegisterHead());
                first.IPAddress = IPAddress.Loopback;
                first.PortNumber = Reader.FreePort();
                Assert.True(first.RegisterHead());
                Assert.True(first.Start());
                Assert.True(last.RegisterHead());

                // Unregistering the same control twice must count only once; if it also removed
                // last's registration, the Start below would fail.
                first.UnregisterHead();
                first.UnregisterHead();
                Assert.True(client.Start());
                client.Stop();

                // Once the last control is unregistered the socket layer is finished, so client's
                // Start fails even though client itself registered.
                last.UnregisterHead();
                Assert.False(client.Start());
            }
        }

        [Fact]
        public void PrintCallsWriteTheMessageAndTheValueToTheDebugOutput()
        {
            var output = new StringWriter();
            var listener = new TextWriterTraceListener(output);
            // Trace.Listeners is the shared collection that Debug output also reaches, so the
            // listener is removed in finally to keep it out of other tests.
            Trace.Listeners.Add(listener);
            try
            {
                VncClientControlCommon.PrintRectangle("view", new RectangleF(1, 2, 3, 4));
                VncClientControlCommon.PrintPoint("click", new PointF(5, 6));
                // Flushing before reading makes sure all written text has reached the
                // StringWriter.
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            // Each Print call must write exactly one line, the message first and then the values
            // in order.
            var lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            Assert.Matches("view.*1.*2.*3.*4", lines[0]);
            Assert.Matches("click.*5.*6", lines[1]);
        }
    }
}
