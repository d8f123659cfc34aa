using System;
using System.Linq;
using System.Runtime.Serialization;

namespace SocialRipper {
    /// <summary>
    /// The fields of yt-dlp's JSON that the library shows; every other field is ignored on reading.
    /// </summary>
    [DataContract]
    public class VideoMetadata {
        [DataMember(Name = "title")] public string Title { get; set; }
        [DataMember(Name = "uploader")] public string Uploader { get; set; }
        [DataMember(Name = "channel")] public string Channel { get; set; }
        [DataMember(Name = "description")] public string Description { get; set; }
        /// <summary>
        /// Seconds; null when the site gives no length.
        /// </summary>
        [DataMember(Name = "duration")] public double? Duration { get; set; }
        [DataMember(Name = "thumbnail")] public string Thumbnail { get; set; }

        /// <summary>
        /// Posts on some sites have no title, so the caption's first line names them, and the link
        /// when there is no caption either.
        /// </summary>
        public string DisplayTitle(string url) {
            if (!string.IsNullOrWhiteSpace(Title)) return Title.Trim();
            string line = (Description ?? "").Split('\r', '\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
            return line ?? url;
        }
    }
}
