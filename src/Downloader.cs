using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SocialRipper {
    /// <summary>
    /// What a finished download left: the saved file and the post's title, null when unknown.
    /// </summary>
    public class DownloadResult {
        public string Path { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// Drives yt-dlp.exe from the tools folder to read posts and download their clips.
    /// </summary>
    public class Downloader {
        // Indexed by the Quality box. The "?" lets formats whose height the site doesn't give
        // qualify too.
        private static readonly string[] Formats = {
            "bv*+ba/b", "bv*[height<=?1080]+ba/b[height<=?1080]", "bv*[height<=?720]+ba/b[height<=?720]"
        };
        // The badge first, then the site's domains; subdomains such as m.youtube.com match too.
        private static readonly string[][] Sites = {
            new[] { "YT", "youtube.com", "youtu.be" }, new[] { "IG", "instagram.com" }, new[] { "TT", "tiktok.com" },
            new[] { "FB", "facebook.com", "fb.watch" }, new[] { "X", "x.com", "twitter.com" }
        };
        private static readonly Regex ProgressLine = new Regex(@"^\[download\]\s+(\d+(?:\.\d+)?)%");
        private readonly string executable;
        private readonly string merge;

        public Downloader(string tools, bool useFfmpeg) {
            executable = Path.Combine(tools, "yt-dlp.exe");
            // Sites that serve video and audio apart need ffmpeg to join them into one file.
            merge = useFfmpeg ? " --ffmpeg-location " + ProcessTools.Quote(Path.Combine(tools, "ffmpeg.exe")) + " --merge-output-format mp4" : "";
        }

        public static string ValidateUrl(string input) {
            string url = (input ?? "").Trim();
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http") || Site(uri.Host) == null)
                throw new ArgumentException("Paste a link to a post on YouTube, Instagram, TikTok, Facebook or X.");
            return url;
        }

        /// <summary>
        /// Anything that is not one of the other four sites, a broken link included, shows as X.
        /// </summary>
        public static string Platform(string url) {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) ? Site(uri.Host) ?? "X" : "X";
        }

        private static string Site(string host) {
            foreach (string[] site in Sites)
                if (site.Skip(1).Any(domain => host == domain || host.EndsWith("." + domain))) return site[0];
            return null;
        }

        public async Task<DownloadResult> Download(string url, string folder, int quality, CancellationToken token,
            Action<double, string> progress, Action<string> title, Action<VideoMetadata> details) {
            if (quality < 0 || quality >= Formats.Length) throw new ArgumentException("Choose a quality from the list.");
            string shown = null, path = null;
            // The post's details are printed as JSON before the download and the final path after
            // any merge, so each stdout line is either one of those or a progress line.
            string arguments = "--newline --progress --no-playlist --encoding utf-8 -f " + ProcessTools.Quote(Formats[quality]) + merge +
                " -P " + ProcessTools.Quote(Path.GetFullPath(folder)) + " -o " + ProcessTools.Quote("%(title)s [%(id)s].%(ext)s") +
                " --print " + ProcessTools.Quote("before_dl:%()j") + " --print after_move:filepath " + ProcessTools.Quote(url);
            await Run(arguments, token, line => {
                Match match = ProgressLine.Match(line);
                if (match.Success) progress(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), line.Substring(10).Trim());
                else if (line.StartsWith("{")) { VideoMetadata metadata = Parse(line); shown = metadata.DisplayTitle(url); title(shown); details(metadata); }
                else if (line.Length > 0 && !line.StartsWith("[")) path = line;
            });
            if (path == null || !File.Exists(path)) throw new IOException("No video file was produced. Try another quality.");
            return new DownloadResult { Path = path, Title = shown };
        }

        public async Task<VideoMetadata> GetMetadata(string url, CancellationToken token) {
            var json = new StringBuilder();
            await Run("--encoding utf-8 -J --no-playlist " + ProcessTools.Quote(url), token, line => json.Append(line));
            return Parse(json.ToString());
        }

        /// <summary>
        /// Runs yt-dlp's own updater, which replaces yt-dlp.exe in place.
        /// </summary>
        public Task Install(CancellationToken token, Action<string> report) {
            return Run("-U", token, report);
        }

        private static VideoMetadata Parse(string json) {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (VideoMetadata)new DataContractJsonSerializer(typeof(VideoMetadata)).ReadObject(stream);
        }

        /// <summary>
        /// Hands each stdout line to the caller as it arrives. The awaits keep the caller's
        /// context, so the callbacks run on the UI thread.
        /// </summary>
        private async Task Run(string arguments, CancellationToken token, Action<string> line) {
            token.ThrowIfCancellationRequested();
            if (!File.Exists(executable)) throw new IOException("yt-dlp is missing from the tools folder.");
            using (Process p = Process.Start(ProcessTools.Start(executable, arguments))) {
                using (token.Register(() => { try { if (!p.HasExited) p.Kill(); } catch { } })) {
                    // stderr is drained concurrently, so a full error pipe cannot stall yt-dlp.
                    Task<string> error = p.StandardError.ReadToEndAsync();
                    string text;
                    while ((text = await p.StandardOutput.ReadLineAsync()) != null) line(text);
                    await Task.Run(() => p.WaitForExit());
                    string log = await error;
                    // A kill on cancellation ends yt-dlp with an error, which is not its reason.
                    token.ThrowIfCancellationRequested();
                    if (p.ExitCode != 0) {
                        string reason = log.Split('\r', '\n').LastOrDefault(l => l.StartsWith("ERROR:"));
                        throw new IOException(reason != null ? reason.Substring(6).Trim() :
                            "yt-dlp failed. " + log.Substring(0, Math.Min(log.Length, 350)).Trim());
                    }
                }
            }
        }
    }
}
