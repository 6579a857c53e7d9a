// Stand-in for the online tile server (an OpenStreetMap-style z/x/y PNG tile server) that
// OsmTileFetcher and NmapMapper download from. It listens on 127.0.0.1 only and draws every
// tile it is asked for: a colour of its own, the source name and z/x/y written on it. A zoom
// above MaxZoom, or an x or y outside 0..2^z-1, is a 404.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;

namespace TileServer
{
    public class TileServer
    {
        private HttpListener listener = new HttpListener();
        private Thread thread;
        private int maxZoom;

        public TileServer(int port, int maxZoom)
        {
            this.maxZoom = maxZoom;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
            }
        }

        // Answers /source/z/x/y.png (or /z/x/y.png).
        private void Answer(HttpListenerContext context)
        {
            try
            {
                string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                int z, x, y;
                byte[] png = null;
                if (parts.Length >= 3 && parts[parts.Length - 1].EndsWith(".png")
                    && int.TryParse(parts[parts.Length - 3], out z)
                    && int.TryParse(parts[parts.Length - 2], out x)
                    && int.TryParse(parts[parts.Length - 1].Substring(0, parts[parts.Length - 1].Length - 4), out y)
                    && z >= 0 && z <= maxZoom && x >= 0 && y >= 0 && x < (1 << z) && y < (1 << z))
                {
                    png = DrawTile(parts.Length > 3 ? parts[0] : "", z, x, y);
                }
                if (png == null)
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    context.Response.ContentType = "image/png";
                    context.Response.ContentLength64 = png.Length;
                    context.Response.OutputStream.Write(png, 0, png.Length);
                }
                context.Response.Close();
            }
            catch
            {
            }
        }

        // libgdiplus draws text from one thread at a time only.
        private static readonly object drawLock = new object();

        public static byte[] DrawTile(string source, int z, int x, int y)
        {
            int hash = (source + "/" + z + "/" + x + "/" + y).GetHashCode();
            Color colour = Color.FromArgb(96 + (hash & 0x7F), 96 + ((hash >> 8) & 0x7F), 96 + ((hash >> 16) & 0x7F));
            lock (drawLock)
            using (Bitmap bmp = new Bitmap(256, 256))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font font = new Font(FontFamily.GenericSansSerif, 14))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(colour);
                g.DrawRectangle(Pens.Black, 0, 0, 255, 255);
                g.DrawString(source + "\n" + z + "/" + x + "/" + y, font, Brushes.Black, 8, 8);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        // TileServer [port [maxZoom [seconds]]]: serves until the seconds are up (an hour by
        // default) or the process is ended.
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8642;
            int maxZoom = args.Length > 1 ? int.Parse(args[1]) : 18;
            int seconds = args.Length > 2 ? int.Parse(args[2]) : 3600;
            TileServer server = new TileServer(port, maxZoom);
            server.Start();
            Console.WriteLine("Tile server on http://127.0.0.1:" + port + "/ for " + seconds + " s");
            Thread.Sleep(seconds * 1000);
            server.Stop();
        }
    }
}
