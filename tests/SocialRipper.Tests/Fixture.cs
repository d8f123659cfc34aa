using System;
using System.Diagnostics;
using System.IO;

namespace SocialRipper.Tests {
    /// <summary>
    /// Temporary folders, clips made with ffmpeg's lavfi sources, and stubs/ as the tools folder.
    /// </summary>
    public sealed class Fixture : IDisposable {
        public static readonly string Tools = FindStubs();
        // A space and a quote in the folder name check that every path reaches the tools intact.
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "social ripper \"" + Guid.NewGuid().ToString("N"));

        public Fixture() { Directory.CreateDirectory(Folder); }

        public string MakeClip(string name, bool withAudio) {
            string path = Path.Combine(Folder, name);
            string audio = withAudio ? " -f lavfi -i sine=frequency=440:duration=3 -c:a aac" : "";
            var start = ProcessTools.Start("ffmpeg", "-hide_banner -loglevel error -f lavfi -i testsrc=size=160x120:rate=10:duration=3" +
                audio + " -c:v mpeg4 -y " + ProcessTools.Quote(path));
            using (Process p = Process.Start(start)) {
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException(error);
            }
            return path;
        }

        public void Dispose() { Directory.Delete(Folder, true); }

        private static string FindStubs() {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "stubs"))) return Path.Combine(dir.FullName, "stubs");
            throw new DirectoryNotFoundException("stubs/ was not found above the test folder.");
        }
    }
}
