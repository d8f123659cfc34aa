using System;
using System.IO;
using Xunit;

namespace SocialRipper.Tests {
    public class CollectionFoldersTests {
        [Theory]
        [InlineData("  Trips ", "Trips")]
        [InlineData("Summer 2026", "Summer 2026")]
        [InlineData("Console", "Console")]
        [InlineData("v1.2 drafts", "v1.2 drafts")]
        public void AcceptsFolderNamesTrimmed(string input, string stored) {
            Assert.Equal(stored, CollectionFolders.ValidateName(input));
        }

        [Theory]
        [InlineData(null)] [InlineData("   ")]
        [InlineData("a\\b")] [InlineData("a/b")] [InlineData("a:b")] [InlineData("a*b")] [InlineData("a?b")]
        [InlineData("a\"b")] [InlineData("a<b")] [InlineData("a>b")] [InlineData("a|b")] [InlineData("tab\there")]
        [InlineData("notes.")] [InlineData(".")] [InlineData("..")]
        [InlineData("CON")] [InlineData("nul")] [InlineData("Com1")] [InlineData("LPT9")] [InlineData("con.txt")]
        public void RefusesNamesThatCannotBeOneWindowsFolder(string input) {
            var error = Assert.Throws<ArgumentException>(() => CollectionFolders.ValidateName(input));
            Assert.False(string.IsNullOrWhiteSpace(error.Message));
        }

        [Fact]
        public void DestinationIsTheCollectionFolderUnderTheBaseFolder() {
            string root = Path.Combine(Path.GetTempPath(), "Social Ripper");
            Assert.Equal(Path.Combine(root, "Trips"), CollectionFolders.Destination(root, "Trips"));
        }
    }
}
