using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SocialRipper.Tests {
    public class AudioExtractorTests : IDisposable {
        private readonly Fixture fixture = new Fixture();
        private readonly AudioExtractor extractor = new AudioExtractor(Path.Combine(Fixture.Tools, "ffmpeg.exe"));

        public void Dispose() { fixture.Dispose(); }

        [Fact]
        public async Task SavesTheSoundAsMp3AndLeavesTheVideo() {
            string video = fixture.MakeClip("clip \"one\".mp4", true);
            byte[] before = File.ReadAllBytes(video);
            var progress = new List<double>();
            string destination = Path.Combine(fixture.Folder, "sub folder", "clip - audio.mp3");

            string saved = await extractor.Extract(video, destination, 3, CancellationToken.None, progress.Add);

            Assert.Equal(Path.GetFullPath(destination), saved);
            Assert.True(new FileInfo(saved).Length > 0);
            Assert.Equal(100d, progress.Last());
            Assert.Equal(before, File.ReadAllBytes(video));
        }

        [Fact]
        public async Task RefusesBadRequestsAndCleansUpAfterFailures() {
            string video = fixture.MakeClip("clip.mp4", true);
            string silent = fixture.MakeClip("silent.mp4", false);

            await Assert.ThrowsAsync<ArgumentException>(() =>
                extractor.Extract(video, Path.Combine(fixture.Folder, "clip.ogg"), 3, CancellationToken.None, p => { }));
            await Assert.ThrowsAsync<ArgumentException>(() =>
                extractor.Extract(video, Path.Combine(fixture.Folder, ".", "clip.mp4"), 3, CancellationToken.None, p => { }));
            var noAudio = await Assert.ThrowsAsync<IOException>(() =>
                extractor.Extract(silent, Path.Combine(fixture.Folder, "silent.wav"), 3, CancellationToken.None, p => { }));
            Assert.Contains("no audio track", noAudio.Message);

            using (var cancel = new CancellationTokenSource()) {
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                    extractor.Extract(video, Path.Combine(fixture.Folder, "clip.m4a"), 3, cancel.Token, p => cancel.Cancel()));
            }
            Assert.Empty(Directory.GetFiles(fixture.Folder, ".social-ripper-*"));
            Assert.False(File.Exists(Path.Combine(fixture.Folder, "clip.m4a")));
        }
    }
}
