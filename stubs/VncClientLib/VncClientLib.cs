// Stand-in for the reader maker's native VNC client library, which can't be had here: a TCP client
// that asks the reader (stubs/ReaderStandIn) for frames, decodes them and holds the current image.
// The wire is described in README.md. Events are raised on the client's own thread.
namespace Keyence.AR.VncClient
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public class VncClientLib : IDisposable
    {
        private const int DEFAULT_TIMEOUT = 3000;
        private const int LOCK_TIMEOUT = 1000;
        private const int STOP_TIMEOUT = 5000;
        private const int FPS_SAMPLES = 10;

        private static volatile bool _winSockReady;

        private readonly object _imageLock = new object();
        private readonly object _runLock = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Queue<long> _frameTimes = new Queue<long>();
        private Thread _thread;
        private CancellationTokenSource _cancel;
        private TcpClient _tcp;
        private bool _registered;
        private Bitmap _image;
        private VncImageFormat _imageFormat;
        private List<VncCodePosition> _codes = new List<VncCodePosition>();

        public VncClientLib()
        {
            BinningType = VncImageBinningType.Binning1;
            IsAutoUpdateImageArea = true;
        }

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler Updated;
        public event EventHandler DecodeSucceededImageReceived;
        public event EventHandler<VncImageAreaEventArgs> ImageSizeChanged;
        public event EventHandler<VncAlternateImageEventArgs> AlternateImageUpdated;

        public IPAddress IPAddress { get; set; }
        public short PortNumber { get; set; }
        public int Timeout { get; set; }
        public bool IsConnected { get; private set; }
        public Rectangle ClientRectangle { get; set; }
        public Size ImageSize { get; set; }
        public Rectangle ImageRectangle { get; set; }
        public Rectangle ImageArea { get; private set; }
        public VncImageBinningType BinningType { get; set; }
        public bool IsAutoUpdateImageArea { get; set; }
        public VncImageFormat ImageFormat { get; set; }
        public int ImageQuality { get; set; }
        public bool IsEnablePullMode { get; set; }
        public int PullTimeSpan { get; set; }
        public bool IsEnabledGetAlternateImage { get; set; }
        public int UsbPid { get; set; }
        public VncDisplayDecodeResult DisplayDecodeResult { get; set; }
        public VncDisplayBankNumber DisplayBankNumber { get; set; }
        public VncDisplayBankNumber DisplayBurstNumber { get; set; }

        /// <summary>Frames received per second, over the last few frames; 0 when stopped.</summary>
        public double Fps
        {
            get
            {
                lock (_frameTimes)
                {
                    if (_frameTimes.Count < 2 || _frameTimes.Last() == _frameTimes.Peek())
                    {
                        return 0;
                    }

                    return 1000.0 * (_frameTimes.Count - 1) / (_frameTimes.Last() - _frameTimes.Peek());
                }
            }
        }

        /// <summary>The held image; read it only between Lock and Unlock.</summary>
        internal Bitmap HeldImage
        {
            get { return _image; }
        }

        public static bool InitWinSock()
        {
            _winSockReady = true;
            return true;
        }

        public static void FinishWinSock()
        {
            _winSockReady = false;
        }

        public bool RegisterHead()
        {
            if (IPAddress == null)
            {
                return false;
            }

            _registered = true;
            return true;
        }

        public void UnregisterHead()
        {
            Stop();
            _registered = false;
        }

        public bool Start()
        {
            lock (_runLock)
            {
                if (!_winSockReady || !_registered || _thread != null)
                {
                    return false;
                }

                var tcp = _tcp = new TcpClient();
                var cancel = _cancel = new CancellationTokenSource();
                _thread = new Thread(() => Run(tcp, cancel)) { IsBackground = true, Name = "VncClientLib" };
                _thread.Start();
                return true;
            }
        }

        public void Stop()
        {
            var thread = BeginStop();
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(STOP_TIMEOUT);
            }
        }

        public void StopAsync()
        {
            BeginStop();
        }

        public bool Lock()
        {
            return Monitor.TryEnter(_imageLock, LOCK_TIMEOUT);
        }

        public void Unlock()
        {
            Monitor.Exit(_imageLock);
        }

        public int GetBinningRatio()
        {
            return (int)BinningType;
        }

        public VncImageFormat GetImageFormat()
        {
            return _imageFormat;
        }

        public List<VncCodePosition> GetCodeList()
        {
            return _codes;
        }

        public bool UseBitmapFormat(float ratioView, bool isZoomedIn, Rectangle trimingArea)
        {
            return ImageFormat == VncImageFormat.Bitmap;
        }

        public void UpdateViewParam(Rectangle viewport, Rectangle trimingArea, float ratioView, float ratioFit)
        {
        }

        public void InitializeProtocol(VncProtocolType type, uint maxWidth, uint maxHeight)
        {
        }

        public void UnInitializeProtocol()
        {
        }

        public void TrimingControl(bool isEnable)
        {
        }

        public AlternateImage SaveStream()
        {
            lock (_imageLock)
            {
                return _image == null ? null : new AlternateImage(new Bitmap(_image));
            }
        }

        public void LoadStream(AlternateImage image)
        {
            Hold(new Bitmap(image.Image), new List<VncCodePosition>(), _imageFormat, GetBinningRatio());
        }

        public void ImageClear()
        {
            lock (_imageLock)
            {
                _image?.Dispose();
                _image = null;
                _codes = new List<VncCodePosition>();
            }
        }

        public void MakeBlankImage(Rectangle rect, VncImageBinningType binningType)
        {
            BinningType = binningType;
            lock (_imageLock)
            {
                _image?.Dispose();
                _image = new Bitmap(rect.Width / GetBinningRatio(), rect.Height / GetBinningRatio(), PixelFormat.Format24bppRgb);
                _codes = new List<VncCodePosition>();
                ImageRectangle = rect;
                ImageArea = rect;
                ImageSize = rect.Size;
            }
        }

        public void Dispose()
        {
            Stop();
            ImageClear();
        }

        private Thread BeginStop()
        {
            lock (_runLock)
            {
                var thread = _thread;
                _thread = null;
                if (thread != null)
                {
                    _cancel.Cancel();
                    _tcp.Close();
                }

                IsConnected = false;
                lock (_frameTimes)
                {
                    _frameTimes.Clear();
                }

                return thread;
            }
        }

        private void Run(TcpClient tcp, CancellationTokenSource cancel)
        {
            var timeout = Timeout > 0 ? Timeout : DEFAULT_TIMEOUT;
            try
            {
                if (!tcp.ConnectAsync(IPAddress, PortNumber & 0xFFFF).Wait(timeout))
                {
                    throw new TimeoutException();
                }

                tcp.ReceiveTimeout = timeout;
                tcp.SendTimeout = timeout;
                IsConnected = true;
                Connected?.Invoke(this, EventArgs.Empty);
                var stream = tcp.GetStream();
                while (!cancel.IsCancellationRequested)
                {
                    if (IsEnablePullMode && cancel.Token.WaitHandle.WaitOne(PullTimeSpan))
                    {
                        break;
                    }

                    ReceiveFrame(stream);
                }
            }
            catch (Exception) when (!cancel.IsCancellationRequested)
            {
                IsConnected = false;
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
            finally
            {
                tcp.Close();
            }
        }

        private void ReceiveFrame(NetworkStream stream)
        {
            var ratio = GetBinningRatio();
            var request = string.Format(CultureInfo.InvariantCulture, "FRAME {0} {1} {2}\n", ImageFormat, ImageQuality, ratio);
            var requestBytes = Encoding.ASCII.GetBytes(request);
            stream.Write(requestBytes, 0, requestBytes.Length);

            var header = ReadLine(stream).Split(' ').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            var decodeOk = header[1] == 1;
            var codes = new List<VncCodePosition>();
            for (var i = 0; i < (int)header[2]; i++)
            {
                var p = header.Skip(3 + (8 * i)).Take(8).ToArray();
                codes.Add(new VncCodePosition
                {
                    Point1 = new PointF(p[0], p[1]),
                    Point2 = new PointF(p[2], p[3]),
                    Point3 = new PointF(p[4], p[5]),
                    Point4 = new PointF(p[6], p[7]),
                    PointCenter = new PointF((p[0] + p[2] + p[4] + p[6]) / 4, (p[1] + p[3] + p[5] + p[7]) / 4),
                });
            }

            Bitmap image;
            VncImageFormat format;
            using (var data = new MemoryStream(ReadBytes(stream, (int)header[0])))
            using (var decoded = Image.FromStream(data))
            {
                format = decoded.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Jpeg) ? VncImageFormat.Jpeg : VncImageFormat.Bitmap;
                image = new Bitmap(decoded);
            }

            lock (_frameTimes)
            {
                _frameTimes.Enqueue(_clock.ElapsedMilliseconds);
                while (_frameTimes.Count > FPS_SAMPLES + 1)
                {
                    _frameTimes.Dequeue();
                }
            }

            Hold(image, codes, format, ratio);
            if (decodeOk)
            {
                DecodeSucceededImageReceived?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Makes image the held one and raises the events of a new image; a size that differs from
        /// ImageSize (in full-image pixels) updates the image area first.
        /// </summary>
        private void Hold(Bitmap image, List<VncCodePosition> codes, VncImageFormat format, int binningRatio)
        {
            bool sizeChanged;
            lock (_imageLock)
            {
                _image?.Dispose();
                _image = image;
                _codes = codes;
                _imageFormat = format;
                var size = new Size(image.Width * binningRatio, image.Height * binningRatio);
                sizeChanged = size != ImageSize;
                if (sizeChanged)
                {
                    ImageSize = size;
                    ImageArea = new Rectangle(Point.Empty, size);
                    if (IsAutoUpdateImageArea)
                    {
                        ImageRectangle = ImageArea;
                    }
                }
            }

            if (sizeChanged)
            {
                ImageSizeChanged?.Invoke(this, new VncImageAreaEventArgs());
            }

            Updated?.Invoke(this, EventArgs.Empty);
            if (IsEnabledGetAlternateImage)
            {
                AlternateImageUpdated?.Invoke(this, new VncAlternateImageEventArgs());
            }
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (var b = ReadBytes(stream, 1)[0]; b != '\n'; b = ReadBytes(stream, 1)[0])
            {
                line.Append((char)b);
            }

            return line.ToString();
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var bytes = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(bytes, read, count - read);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }

                read += n;
            }

            return bytes;
        }
    }
}
