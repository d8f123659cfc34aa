using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SocialRipper.Tests {
    /// <summary>
    /// Serves a post page on 127.0.0.1 in place of a video site: JSON-LD that yt-dlp's generic
    /// extractor reads, a page whose clip is marked 1080 lines tall, and the clip that both point
    /// to. Any other path answers 404. One serves all tests of a class, with a folder to download to.
    /// </summary>
    public sealed class PostServer : IDisposable {
        private readonly HttpListener listener = new HttpListener();
        private readonly byte[] clip;
        public readonly Fixture Files = new Fixture();
        public readonly string Address;

        public PostServer() {
            clip = File.ReadAllBytes(Files.MakeClip("source.mp4", true));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Address);
            listener.Start();
            Task.Run(Serve);
        }

        public string Post { get { return Address + "post-1"; } }

        private async Task Serve() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                string path = context.Request.Url.AbsolutePath;
                byte[] body = path == "/post-1" ? Encoding.UTF8.GetBytes(Page()) : path == "/tall" ? Encoding.UTF8.GetBytes(Tall) :
                    path == "/clip.mp4" ? clip : null;
                try {
                    context.Response.StatusCode = body == null ? 404 : 200;
                    context.Response.ContentType = path == "/clip.mp4" ? "video/mp4" : "text/html; charset=utf-8";
                    if (body != null && context.Request.HttpMethod != "HEAD") {
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    context.Response.Close();
                } catch (Exception) { }
            }
        }

        private const string Tall = "<html><head><title>Tall</title></head><body>" +
            "<video><source src=\"/clip.mp4\" type=\"video/mp4\" res=\"1080\"></video></body></html>";

        private string Page() {
            return "<html><head><title>Post</title><script type=\"application/ld+json\">" +
                "{\"@context\":\"https://schema.org\",\"@type\":\"VideoObject\",\"name\":\"Sunset \u00fcber the bay\"," +
                "\"description\":\"Golden hour\\nSecond line\",\"duration\":\"PT3S\",\"height\":1080,\"width\":1920," +
                "\"author\":{\"@type\":\"Person\",\"name\":\"Tester\"},\"uploadDate\":\"2026-01-01\"," +
                "\"thumbnailUrl\":\"" + Address + "thumb.jpg\",\"contentUrl\":\"" + Address + "clip.mp4\"}" +
                "</script></head><body></body></html>";
        }

        public void Dispose() { listener.Close(); Files.Dispose(); }
    }
}
