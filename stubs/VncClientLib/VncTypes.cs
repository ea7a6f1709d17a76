// Stand-in for the reader maker's native VNC client library, which can't be had here: the enums,
// event data and value types that the control library uses, with only the members that it names.
namespace Keyence.AR.VncClient
{
    using System;
    using System.Drawing;

    /// <summary>Format of the images asked for and received.</summary>
    public enum VncImageFormat
    {
        Bitmap,
        Jpeg
    }

    /// <summary>Binning of the images asked for; each value is its ratio.</summary>
    public enum VncImageBinningType
    {
        Binning1 = 1,
        Binning2 = 2,
        Binning3 = 3,
        Binning4 = 4,
        Binning8 = 8
    }

    public enum VncDisplayDecodeResult
    {
    }

    public enum VncDisplayBankNumber
    {
    }

    public enum ReaderTypes
    {
    }

    public enum VncProtocolType
    {
    }

    /// <summary>Corners of one code the reader found, in full-image pixels.</summary>
    public class VncCodePosition
    {
        public PointF Point1 { get; set; }
        public PointF Point2 { get; set; }
        public PointF Point3 { get; set; }
        public PointF Point4 { get; set; }
        public PointF PointCenter { get; set; }
    }

    /// <summary>A saved image, to be shown again through LoadStream.</summary>
    public class AlternateImage
    {
        internal AlternateImage(Bitmap image)
        {
            Image = image;
        }

        internal Bitmap Image { get; private set; }
    }

    public class VncImageAreaEventArgs : EventArgs
    {
    }

    public class VncAlternateImageEventArgs : EventArgs
    {
    }

    public class VncClientLibDrawEventArgs : EventArgs
    {
        public VncClientLibDrawEventArgs(Graphics graphics)
        {
            Graphics = graphics;
        }

        public Graphics Graphics { get; private set; }
    }
}
