using System.Diagnostics;
using System.Text;

namespace SocialRipper {
    /// <summary>
    /// Command-line helpers shared by every tool that the app starts: ffmpeg, yt-dlp and Explorer.
    /// </summary>
    public static class ProcessTools {
        /// <summary>
        /// Quotes one argument by the rules of CommandLineToArgvW: backslashes are literal unless a
        /// quote follows them, so only those runs are doubled, and embedded quotes are escaped.
        /// </summary>
        public static string Quote(string argument) {
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in argument) {
                if (c == '\\') { backslashes++; continue; }
                if (c == '"') quoted.Append('\\', backslashes * 2 + 1);
                else quoted.Append('\\', backslashes);
                quoted.Append(c);
                backslashes = 0;
            }
            // The closing quote follows any trailing backslashes, so they are doubled as well.
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// Both pipes are redirected because callers read progress from stdout and the reason for a
        /// failure from stderr; the tools write UTF-8.
        /// </summary>
        public static ProcessStartInfo Start(string file, string arguments) {
            return new ProcessStartInfo(file, arguments) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
        }
    }
}
