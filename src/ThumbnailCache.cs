/*
 * Keeps a disk cache of JPEG thumbnails, one file per URL, under root/data/thumbnails. Find
 * reports a cached file only if it still decodes. Remote downloads an image from an http or https
 * source and re-encodes it at 640 pixels wide. FromVideo runs root/tools/ffmpeg.exe to pull one
 * frame from a local video. Both writers save to a uniquely named temporary file, then move or
 * replace it onto the hashed destination, and most failures come back as null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace SocialRipper {
    public class ThumbnailCache {
        private readonly string directory;
        private readonly string ffmpeg;
        public ThumbnailCache(string root) {
            directory = Path.Combine(root, "data", "thumbnails");
            ffmpeg = Path.Combine(root, "tools", "ffmpeg.exe");
        }
        /// <summary>
        /// A file that exists but fails to decode counts as a miss, so Find returns null for it.
        /// </summary>
        public string Find(string url) {
            string path = PathFor(url);
            return Read(path) == null ? null : path;
        }
        /// <summary>
        /// The name is the lowercase hex SHA-256 of the URL's UTF-8 bytes, 64 characters plus
        /// ".jpg". A given URL always maps to the same file, so a later write replaces the earlier
        /// thumbnail.
        /// </summary>
        private string PathFor(string url) {
            using (var sha = SHA256.Create()) {
                return Path.Combine(directory, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", "").ToLowerInvariant() + ".jpg");
            }
        }

        /// <summary>
        /// OnLoad decodes everything before the stream closes, and Freeze lets other threads use
        /// the image. Any decode error yields null.
        /// </summary>
        public static BitmapImage Read(string path) {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try {
                var image = new BitmapImage();
                using (var stream = File.OpenRead(path)) {
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.DecodePixelWidth = 640;
                    image.StreamSource = stream;
                    image.EndInit();
                }
                image.Freeze();
                return image;
            }
            catch { return null; }
        }

        public Task<string> Remote(string url, string source, CancellationToken token) {
            return Task.Run(() => {
                Uri uri;
                // Relative URIs and schemes other than http and https are refused before any
                // request is made.
                if (!Uri.TryCreate(source, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http")) return null;
                try {
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.Timeout = 7000;
                    request.ReadWriteTimeout = 7000;
                    request.UserAgent = "Mozilla/5.0 SocialRipper/0.2";
                    // This sets the protocol for every request in the process, not just this one.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // Aborting on cancellation makes a blocked GetResponse or Read throw, and the
                    // catch below turns that into null.
                    using (token.Register(request.Abort))
                    using (var response = request.GetResponse())
                    using (var input = response.GetResponseStream())
                    using (var data = new MemoryStream()) {
                        // The limit is 8,388,608 bytes. An unknown length is -1 and passes here,
                        // so the loop repeats the check as bytes arrive.
                        if (response.ContentLength > 8 * 1024 * 1024) return null;
                        var bytes = new byte[16384]; int read;
                        while ((read = input.Read(bytes, 0, bytes.Length)) > 0) {
                            token.ThrowIfCancellationRequested();
                            data.Write(bytes, 0, read);
                            if (data.Length > 8 * 1024 * 1024) return null;
                        }
                        data.Position = 0;
                        var original = new BitmapImage();
                        original.BeginInit();
                        original.CacheOption = BitmapCacheOption.OnLoad;
                        original.DecodePixelWidth = 640;
                        original.StreamSource = data;
                        original.EndInit();
                        original.Freeze();
                        Directory.CreateDirectory(directory);
                        string destination = PathFor(url);
                        // The temporary file sits beside the destination, so the move or replace
                        // stays within one directory.
                        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try {
                            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
                            encoder.Frames.Add(BitmapFrame.Create(original));
                            using (var output = File.Create(temporary)) encoder.Save(output);
                            token.ThrowIfCancellationRequested();
                            // File.Replace needs an existing destination and File.Move needs a
                            // missing one, which is why the branch is chosen here.
                            if (File.Exists(destination)) File.Replace(temporary, destination, null);
                            else File.Move(temporary, destination);
                            return destination;
                        }
                        finally {
                            // After a successful move the temporary file is gone, so this only
                            // clears leftovers from failed attempts.
                            if (File.Exists(temporary)) File.Delete(temporary);
                        }
                    }
                }
                catch { return null; }
            }, token);
        }

        public async Task<string> FromVideo(string url, string file, CancellationToken token) {
            if (!File.Exists(file) || !File.Exists(ffmpeg)) return null;
            Directory.CreateDirectory(directory);
            string destination = PathFor(url);
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".jpg";
            try {
                // thumbnail=60 picks a representative frame from each batch of 60. scale=640:-2
                // keeps the aspect ratio with an even height. The .jpg suffix on the temporary
                // file sets the output format.
                string arguments = "-hide_banner -loglevel error -i " + ProcessTools.Quote(file) + " -frames:v 1 -vf " + ProcessTools.Quote("thumbnail=60,scale=640:-2") + " -q:v 3 -y " + ProcessTools.Quote(temporary);
                var p = Process.Start(ProcessTools.Start(ffmpeg, arguments));
                try {
                    using (token.Register(() => { try { if (!p.HasExited) p.Kill(); } catch { } })) {
                        // Draining both pipes while waiting keeps ffmpeg from stalling on a full
                        // buffer.
                        var errors = p.StandardError.ReadToEndAsync();
                        var output = p.StandardOutput.ReadToEndAsync();
                        // WaitForExit blocks, so it runs on the pool. After 12 seconds the process
                        // is killed and null is returned.
                        if (!await Task.Run(() => p.WaitForExit(12000)).ConfigureAwait(false)) {
                            try { p.Kill(); } catch { }
                            return null;
                        }
                        await errors.ConfigureAwait(false); await output.ConfigureAwait(false);
                        token.ThrowIfCancellationRequested();
                        // Decoding the output guards against ffmpeg exiting cleanly without
                        // writing a usable image.
                        if (p.ExitCode != 0 || Read(temporary) == null) return null;
                    }
                }
                finally { if (p != null) p.Dispose(); }
                if (File.Exists(destination)) File.Replace(temporary, destination, null);
                else File.Move(temporary, destination);
                return destination;
            }
            catch { return null; }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

    }
}
