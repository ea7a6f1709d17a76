// Stand-in for the code reader, a device that can't be had here. It is no device simulator: it
// listens on 127.0.0.1 and answers each frame request of stubs/VncClientLib with the next of the
// image files it was given, scaled down by the binning ratio and encoded as asked.
// Usage: ReaderStandIn.exe <port> <image>[@x1,y1,x2,y2,x3,y3,x4,y4] ...
namespace ReaderStandIn
{
    using System;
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

    internal static class Program
    {
        private const int FRAME_INTERVAL = 33;

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ReaderStandIn.exe <port> <image>[@x1,y1,x2,y2,x3,y3,x4,y4] ...");
                return 2;
            }

            var frames = args.Skip(1).Select(arg => arg.Split('@')).ToArray();
            var images = frames.Select(frame => new Bitmap(frame[0])).ToArray();
            var corners = frames.Select(frame => frame.ElementAtOrDefault(1)).ToArray();
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0], CultureInfo.InvariantCulture));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:{0}", args[0]);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, images, corners)) { IsBackground = true }.Start();
            }
        }

        /// <summary>Answers one client's requests: "FRAME &lt;Bitmap|Jpeg&gt; &lt;quality&gt; &lt;binningRatio&gt;".</summary>
        private static void Serve(TcpClient client, Bitmap[] images, string[] corners)
        {
            var clock = Stopwatch.StartNew();
            var next = 0;
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            {
                try
                {
                    for (var request = reader.ReadLine(); request != null; request = reader.ReadLine())
                    {
                        var words = request.Split(' ');
                        var wait = (next * FRAME_INTERVAL) - clock.ElapsedMilliseconds;
                        Thread.Sleep((int)Math.Max(0, wait));
                        var index = next++ % images.Length;
                        byte[] data;
                        lock (images[index])
                        {
                            data = Encode(images[index], words[1] == "Jpeg", long.Parse(words[2], CultureInfo.InvariantCulture), int.Parse(words[3], CultureInfo.InvariantCulture));
                        }

                        var header = corners[index] == null
                            ? string.Format(CultureInfo.InvariantCulture, "{0} 0 0\n", data.Length)
                            : string.Format(CultureInfo.InvariantCulture, "{0} 1 1 {1}\n", data.Length, corners[index].Replace(',', ' '));
                        var headerBytes = Encoding.ASCII.GetBytes(header);
                        stream.Write(headerBytes, 0, headerBytes.Length);
                        stream.Write(data, 0, data.Length);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] Encode(Bitmap image, bool jpeg, long quality, int binningRatio)
        {
            using (var scaled = new Bitmap(image, image.Width / binningRatio, image.Height / binningRatio))
            using (var data = new MemoryStream())
            {
                if (jpeg)
                {
                    var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    var parameters = new EncoderParameters(1);
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                    scaled.Save(data, codec, parameters);
                }
                else
                {
                    scaled.Save(data, ImageFormat.Bmp);
                }

                return data.ToArray();
            }
        }
    }
}
