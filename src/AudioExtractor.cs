/*
 * Converts a video's first audio stream into an MP3, WAV or M4A file by running FFmpeg, and
 * reports progress as a percentage through a callback. FFmpeg writes to a hidden temporary file in
 * the destination folder. That file replaces or becomes the destination only after a successful,
 * uncancelled run, and the finally block deletes it in every other case. Progress comes from
 * FFmpeg's stdout, while stderr is collected to build error messages.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SocialRipper {
    public class AudioExtractor {
        private readonly string ffmpeg;
        public AudioExtractor(string executable) { ffmpeg = executable; }
        public async Task<string> Extract(string video, string destination, double? duration,
            CancellationToken token, Action<double> progress) {
            token.ThrowIfCancellationRequested();
            if (!File.Exists(video)) throw new IOException("The video was moved or deleted. Download it again first.");
            if (!File.Exists(ffmpeg)) throw new IOException("FFmpeg is missing from the tools folder.");
            string source = Path.GetFullPath(video), output = Path.GetFullPath(destination);
            // Comparing full paths case-insensitively keeps the output from overwriting the input
            // video.
            if (string.Equals(source, output, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Choose a different file. The source video cannot be replaced.");
            string extension = Path.GetExtension(output).ToLowerInvariant();
            string codec = extension == ".mp3" ? "-c:a libmp3lame -q:a 2" :
                extension == ".wav" ? "-c:a pcm_s16le" : extension == ".m4a" ? "-c:a aac -b:a 192k" : null;
            if (codec == null) throw new ArgumentException("Choose MP3, WAV or M4A.");
            string folder = Path.GetDirectoryName(output); Directory.CreateDirectory(folder);
            // A unique name in the same folder keeps partial output away from the destination and
            // keeps the final replace or move on one volume.
            string temporary = Path.Combine(folder, ".social-ripper-" + Guid.NewGuid().ToString("N") + extension);
            try {
                string arguments = "-hide_banner -loglevel error -nostdin -i " + ProcessTools.Quote(source) +
                    " -map 0:a:0 -vn " + codec + " -progress pipe:1 -nostats -y " + ProcessTools.Quote(temporary);
                using (Process p = Process.Start(ProcessTools.Start(ffmpeg, arguments))) {
                    // Cancelling kills FFmpeg, which closes stdout and ends the read loop below.
                    // Errors from a process that has already exited are ignored.
                    using (CancellationTokenRegistration registration = token.Register(() => {
                        try { if (!p.HasExited) p.Kill(); } catch { }
                    })) {
                        // Reading stderr at the same time as stdout keeps either pipe from filling
                        // up and stalling FFmpeg.
                        Task<string> error = p.StandardError.ReadToEndAsync();
                        string line;
                        // For example, out_time_us=30000000 with a 120-second duration reports 25.
                        // Values are capped at 99, so 100 is reported only once the file is in
                        // place.
                        while ((line = await p.StandardOutput.ReadLineAsync()) != null)
                            if (line.StartsWith("out_time_us=") && duration.HasValue && duration.Value > 0 &&
                                long.TryParse(line.Substring(12), NumberStyles.Integer, CultureInfo.InvariantCulture, out long microseconds))
                                progress(Math.Max(0d, Math.Min(99d, 100d * microseconds / 1000000d / duration.Value)));
                        await Task.Run(() => p.WaitForExit());
                        string log = await error;
                        // A killed process also exits with a nonzero code, so cancellation is
                        // checked first to surface it as cancellation rather than as a failure.
                        token.ThrowIfCancellationRequested();
                        if (p.ExitCode != 0) {
                            if (log.Contains("matches no streams") || log.Contains("does not contain any stream"))
                                throw new IOException("This video has no audio track to extract.");
                            throw new IOException("Audio extraction failed. " + log.Substring(0, Math.Min(log.Length, 350)).Trim());
                        }
                        if (!File.Exists(temporary) || new FileInfo(temporary).Length == 0)
                            throw new IOException("No audio file was produced.");
                    }
                }
                token.ThrowIfCancellationRequested();
                if (File.Exists(output)) File.Replace(temporary, output, null);
                else File.Move(temporary, output);
                progress(100d);
                return output;
            } finally {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
