// Stand-in for the drawing part of the reader maker's native VNC client library, which can't be had
// here: draws the image held by VncClientLib onto one off-screen buffer, lets the caller paint its
// overlays on it, then shows the buffer on the window.
namespace Keyence.AR.VncClient
{
    using System;
    using System.Drawing;

    public class VncClientLibDraw : IDisposable
    {
        private readonly VncClientLib _client;
        private Bitmap _buffer;
        private RectangleF _srcRectangle;
        private RectangleF _dstRectangle;
        private RectangleF _rotatedDstRectangle;
        private RotateFlipType _rotateFlipType;

        public VncClientLibDraw(VncClientLib client)
        {
            _client = client;
            Enable = true;
            VisibleDraw = true;
        }

        public event EventHandler<VncClientLibDrawEventArgs> UpdateView;
        public event EventHandler<VncClientLibDrawEventArgs> UpdateViewInfoLayer;

        public bool Enable { get; set; }
        public bool VisibleDraw { get; set; }
        public Rectangle ClientRectangle { get; set; }
        public Color BackColor { get; set; }
        public ReaderTypes ReaderType { get; set; }

        /// <summary>Sets the part of the held image (in its own pixels) and where it is drawn.</summary>
        public void SetDrawImageRectangle(RectangleF src, RectangleF dst)
        {
            _srcRectangle = src;
            _dstRectangle = dst;
        }

        /// <summary>Sets the rotation and where the rotated part of the image is drawn.</summary>
        public void SetRotatedDrawImageRecatngl(RectangleF dst, RotateFlipType rotateFlipType)
        {
            _rotatedDstRectangle = dst;
            _rotateFlipType = rotateFlipType;
        }

        public void Draw(IntPtr hWnd)
        {
            if (ClientRectangle.Width <= 0 || ClientRectangle.Height <= 0)
            {
                return;
            }

            if (_buffer == null || _buffer.Size != ClientRectangle.Size)
            {
                _buffer?.Dispose();
                _buffer = new Bitmap(ClientRectangle.Width, ClientRectangle.Height);
            }

            using (var g = Graphics.FromImage(_buffer))
            {
                g.Clear(BackColor);
                if (Enable && VisibleDraw)
                {
                    DrawImage(g);
                }

                var e = new VncClientLibDrawEventArgs(g);
                UpdateView?.Invoke(this, e);
                UpdateViewInfoLayer?.Invoke(this, e);
            }

            using (var window = Graphics.FromHwnd(hWnd))
            {
                window.DrawImageUnscaled(_buffer, 0, 0);
            }
        }

        public void Dispose()
        {
            _buffer?.Dispose();
            _buffer = null;
        }

        private void DrawImage(Graphics g)
        {
            if (!_client.Lock())
            {
                return;
            }

            try
            {
                var image = _client.HeldImage;
                if (image == null)
                {
                    return;
                }

                if (_rotateFlipType == RotateFlipType.RotateNoneFlipNone)
                {
                    g.DrawImage(image, _dstRectangle, _srcRectangle, GraphicsUnit.Pixel);
                    return;
                }

                var size = Size.Ceiling(_srcRectangle.Size);
                using (var part = new Bitmap(size.Width, size.Height))
                {
                    using (var partGraphics = Graphics.FromImage(part))
                    {
                        partGraphics.DrawImage(image, new RectangleF(PointF.Empty, size), _srcRectangle, GraphicsUnit.Pixel);
                    }

                    part.RotateFlip(_rotateFlipType);
                    g.DrawImage(part, _rotatedDstRectangle);
                }
            }
            finally
            {
                _client.Unlock();
            }
        }
    }
}
