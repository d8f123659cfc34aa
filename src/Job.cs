/*
 * Describes one saved clip and the whole persisted app state, both serialized with DataContract.
 * Each setter on Job raises change notifications for its own name and for the read-only properties
 * computed from it, so bound views refresh the derived values too. HasVideo, HasAudio and
 * CanExtract are worked out from the stored paths, the files on disk and the extraction flag on
 * every read. Session holds the output folder, quality, active collection id, jobs and
 * collections.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Media.Imaging;

namespace SocialRipper {
 [DataContract] public class Job : INotifyPropertyChanged {
  string filePath, audioPath, audioStatus;
  bool isExtracting;
  double audioProgress;
  /// <summary>
  /// These four plain auto-properties raise no change notification, so a view does not see them
  /// change after binding.
  /// </summary>
  [DataMember] public string Url { get; set; } [DataMember] public string Folder { get; set; } [DataMember] public int Quality { get; set; } [DataMember] public string CollectionId { get; set; }
  /// <summary>
  /// Only HasVideo and CanExtract are notified here, because they read the disk through FilePath.
  /// </summary>
  [DataMember] public string FilePath { get { return filePath; } set { filePath = value; Changed("HasVideo"); Changed("CanExtract"); } }
  [DataMember] public string AudioPath { get { return audioPath; } set { audioPath = value; Changed("HasAudio"); Changed("AudioPath"); } }
  /// <summary>
  /// A null status reads as the default prompt text, so a job that was never extracted still shows
  /// a message.
  /// </summary>
  [DataMember] public string AudioStatus { get { return audioStatus ?? "Save the sound from this clip."; } set { audioStatus = value; Changed("AudioStatus"); } }
  public bool IsExtracting { get { return isExtracting; } set { isExtracting = value; Changed("IsExtracting"); Changed("CanExtract"); } }
  public double AudioProgress { get { return audioProgress; } set { audioProgress = value; Changed("AudioProgress"); } }
  /// <summary>
  /// This reads File.Exists on every get, so a deleted file only shows up after some setter raises
  /// HasVideo again.
  /// </summary>
  public bool HasVideo { get { return !string.IsNullOrEmpty(FilePath) && File.Exists(FilePath); } }
  public bool HasAudio { get { return !string.IsNullOrEmpty(AudioPath) && File.Exists(AudioPath); } }
  public bool HasSource { get { return !string.IsNullOrWhiteSpace(Url); } }
  /// <summary>
  /// Extraction is offered only when the video file exists and no extraction is running.
  /// </summary>
  public bool CanExtract { get { return HasVideo && !IsExtracting; } }
  [DataMember] public string Description { get { return description ?? ""; } set { description = value; Changed("Description"); } }
  [DataMember] public string Author { get { return author ?? ""; } set { author = value; Changed("Author"); Changed("Byline"); } }
  [DataMember] public double? Duration { get { return duration; } set { duration = value; Changed("DurationLabel"); } }
  string description, author;
  /// <summary>
  /// Deserialization calls this setter too, so a loaded job reloads its thumbnail image from the
  /// stored path.
  /// </summary>
  [DataMember] public string ThumbnailPath { get { return thumbnailPath; } set { thumbnailPath = value; Thumbnail = ThumbnailCache.Read(value); } }
  public BitmapImage Thumbnail { get { return thumbnail; } set { thumbnail = value; Changed("Thumbnail"); } }
  /// <summary>
  /// Negative durations clamp to zero; for example, 75 gives "1:15" and 3725 gives "1:02:05", since
  /// hours are shown only from one hour up.
  /// </summary>
  public string DurationLabel { get { if (!duration.HasValue) return ""; var time = TimeSpan.FromSeconds(Math.Max(0, duration.Value)); return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss"); } }
  public string Byline { get { return PlatformName + (string.IsNullOrWhiteSpace(Author) ? "" : "  /  " + Author); } }
  /// <summary>
  /// Any badge other than YT, IG, TT or FB maps to "X".
  /// </summary>
  public string PlatformName { get { return Badge == "YT" ? "YouTube" : Badge == "IG" ? "Instagram" : Badge == "TT" ? "TikTok" : Badge == "FB" ? "Facebook" : "X"; } }
  BitmapImage thumbnail; double? duration; string thumbnailPath;
  [DataMember] public string Title { get { return title; } set { title = value; Changed("Title"); } }
  [DataMember] public string State { get { return state; } set { state = value; Changed("State"); } }
  [DataMember] public string Detail { get { return detail; } set { detail = value; Changed("Detail"); } }
  [DataMember] public double Progress { get { return progress; } set { progress = value; Changed("Progress"); } }
  public string Badge { get { return Downloader.Platform(Url); } }
  string title, state, detail; double progress;
  /// <summary>
  /// The null check lets setters run during deserialization, before any listener is attached.
  /// </summary>
  public event PropertyChangedEventHandler PropertyChanged; private void Changed(string name) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); }
 }
 /// <summary>
 /// DataContractSerializer does not run field initializers, so this default folder (under
 /// USERPROFILE\Downloads, or the app directory if that variable is missing) and the empty lists
 /// apply only to a newly constructed Session.
 /// </summary>
 [DataContract] public class Session { [DataMember] public string Folder = Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE") ?? AppDomain.CurrentDomain.BaseDirectory, "Downloads", "Social Ripper"); [DataMember] public int Quality; [DataMember] public string ActiveCollectionId; [DataMember] public List<Job> Jobs = new List<Job>(); [DataMember] public List<Collection> Collections = new List<Collection>(); }
}
