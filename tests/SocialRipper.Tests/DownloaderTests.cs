using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SocialRipper.Tests {
    public class DownloaderTests : IClassFixture<PostServer> {
        private readonly Downloader downloader = new Downloader(Fixture.Tools, true);
        private readonly PostServer server;
        private readonly Fixture fixture;

        public DownloaderTests(PostServer server) { this.server = server; fixture = server.Files; }

        [Theory]
        [InlineData(" https://www.youtube.com/watch?v=abc ", "YT")]
        [InlineData("https://youtu.be/abc", "YT")]
        [InlineData("https://m.youtube.com/shorts/abc", "YT")]
        [InlineData("https://www.instagram.com/reel/abc/", "IG")]
        [InlineData("https://vm.tiktok.com/abc", "TT")]
        [InlineData("https://www.facebook.com/watch/?v=1", "FB")]
        [InlineData("https://fb.watch/abc", "FB")]
        [InlineData("http://x.com/user/status/1", "X")]
        [InlineData("https://mobile.twitter.com/user/status/1", "X")]
        public void AcceptsLinksToEachSite(string input, string badge) {
            string url = Downloader.ValidateUrl(input);
            Assert.Equal(input.Trim(), url);
            Assert.Equal(badge, Downloader.Platform(url));
        }

        [Theory]
        [InlineData(null)] [InlineData("  ")] [InlineData("not a link")] [InlineData("youtube.com/watch?v=abc")]
        [InlineData("https://vimeo.com/1")] [InlineData("https://notyoutube.com/abc")]
        [InlineData("ftp://youtube.com/abc", "YT")]
        public void RefusesOtherInput(string input, string badge = "X") {
            var error = Assert.Throws<ArgumentException>(() => Downloader.ValidateUrl(input));
            Assert.Contains("Paste a link", error.Message);
            Assert.Equal(badge, Downloader.Platform(input));
        }

        [Fact]
        public async Task DownloadsThePostUnderTheTemplateName() {
            var progress = new List<double>();
            var titles = new List<string>();
            VideoMetadata details = null;
            string folder = Path.Combine(fixture.Folder, "Trips");

            DownloadResult result = await downloader.Download(server.Post, folder, 1, CancellationToken.None,
                (p, line) => progress.Add(p), titles.Add, m => details = m);

            Assert.Equal(Path.Combine(folder, "Sunset \u00fcber the bay [post-1].mp4"), result.Path);
            Assert.True(File.Exists(result.Path));
            Assert.Equal("Sunset \u00fcber the bay", result.Title);
            Assert.Equal(new[] { result.Title }, titles);
            Assert.Equal(100d, progress.Last());
            Assert.Equal("Tester", details.Uploader);
        }

        [Fact]
        public async Task ReadsThePostDetails() {
            VideoMetadata meta = await downloader.GetMetadata(server.Post, CancellationToken.None);
            Assert.Equal("Sunset \u00fcber the bay", meta.Title);
            Assert.Equal("Tester", meta.Uploader);
            Assert.Equal("Golden hour\nSecond line", meta.Description);
            Assert.Equal(3d, meta.Duration);
            Assert.Equal(server.Address + "thumb.jpg", meta.Thumbnail);
        }

        [Fact]
        public async Task ReportsFailuresAndCancellation() {
            var missing = await Assert.ThrowsAsync<IOException>(() => downloader.GetMetadata(server.Address + "gone", CancellationToken.None));
            Assert.Contains("404", missing.Message);
            // The clip is marked 1080 lines tall, so "Up to 720p" finds no format.
            var tooTall = await Assert.ThrowsAsync<IOException>(() =>
                downloader.Download(server.Address + "tall", fixture.Folder, 2, CancellationToken.None, (p, l) => { }, t => { }, m => { }));
            Assert.Contains("format", tooTall.Message);
            using (var cancel = new CancellationTokenSource()) {
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                    downloader.Download(server.Post, fixture.Folder, 0, cancel.Token, (p, l) => cancel.Cancel(), t => { }, m => { }));
            }
            var noTool = await Assert.ThrowsAsync<IOException>(() => new Downloader(fixture.Folder, true).GetMetadata(server.Post, CancellationToken.None));
            Assert.Equal("yt-dlp is missing from the tools folder.", noTool.Message);
        }

        [Fact]
        public async Task UpdateRunsTheUpdaterAndPassesOnItsReason() {
            // The release server can't be reached here, so yt-dlp's updater says why it stopped.
            var error = await Assert.ThrowsAsync<IOException>(() => downloader.Install(CancellationToken.None, line => { }));
            Assert.Contains("version", error.Message);
        }

        [Fact]
        public void DisplayTitleFallsBackToTheCaptionThenTheLink() {
            Assert.Equal("Clip", new VideoMetadata { Title = " Clip ", Description = "Caption" }.DisplayTitle("u"));
            Assert.Equal("Caption", new VideoMetadata { Title = " ", Description = "\n Caption \nMore" }.DisplayTitle("u"));
            Assert.Equal("u", new VideoMetadata { Description = " " }.DisplayTitle("u"));
        }
    }
}
