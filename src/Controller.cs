/*
 * Connects a WPF window's named controls to a download queue, audio export, thumbnail loading,
 * clip collections and a JSON session file that survives restarts. The constructor loads the
 * session, repairs jobs left mid-task, and attaches every handler. Four flags (busy, updating,
 * extracting, closing) coordinate the long-running work. Once closing is set, whichever task
 * finishes last closes the window. Nearly every change to a job or setting ends with Save, which
 * rewrites the whole job list, and preview mode neither reads nor writes that file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;

namespace SocialRipper {
    public class Controller {
        private readonly Window window;
        private readonly string root;
        private readonly bool preview;
        private readonly Downloader engine;
        private readonly ThumbnailCache thumbnails;
        /// <summary>
        /// Jobs whose thumbnail lookup is in flight, so LoadPreview never runs twice at once for
        /// the same job; each entry is removed in LoadPreview's finally.
        /// </summary>
        private readonly HashSet<Job> loadingPreviews=new HashSet<Job>();
        /// <summary>
        /// Cancelled only when the window has closed; it stops thumbnail loading, metadata
        /// refreshes and history enrichment that outlive the window.
        /// </summary>
        private readonly CancellationTokenSource lifetime=new CancellationTokenSource();
        private Session session;
        private ObservableCollection<Job> jobs;
        /// <summary>
        /// busy is true while RunQueue is looping, updating while the tools install, and extracting
        /// during an audio export; closing becomes true once the user agrees to close while any of
        /// these runs.
        /// </summary>
        private bool busy;
        private bool updating;
        private bool closing;
        private bool extracting;
        /// <summary>
        /// Shared by the download loop and the tool install, which exclude each other through busy
        /// and updating, so at most one of them holds a source here at a time.
        /// </summary>
        private CancellationTokenSource cancellation;
        private CancellationTokenSource audioCancellation;
        /// <summary>
        /// The job RunQueue is downloading right now, or null; the Cancel button compares against
        /// it to decide whether to cancel the token.
        /// </summary>
        private Job current;
        /// <summary>
        /// The picker list starts with "All clips" and the assignment list with "Unfiled", both
        /// with an empty Id; the saved collections follow as the same instances in both lists.
        /// </summary>
        private ObservableCollection<Collection> collectionChoices;
        private ObservableCollection<Collection> assignmentChoices;
        /// <summary>
        /// Set while the assignment box is changed in code, so its SelectionChanged handler does
        /// not treat that as the user moving a clip.
        /// </summary>
        private bool syncingAssignment;
        /// <summary>
        /// Looks up a named element in the window and casts it; a name that is not found yields
        /// null.
        /// </summary>
        private T Get<T>(string name) where T : FrameworkElement { return (T)window.FindName(name); }
        private void Message(string text) { Get<TextBlock>("Message").Text=text; }
        public Controller(Window w,string directory,bool isPreview){
            window=w;root=directory;preview=isPreview;
            engine=new Downloader(Path.Combine(root,"tools"),true);
            thumbnails=new ThumbnailCache(root);
            session=Read();
            jobs=new ObservableCollection<Job>(session.Jobs??new List<Job>());
            // A job saved during an export would otherwise keep showing a progress status forever.
            foreach(Job j in jobs) { if(j.AudioStatus.StartsWith("Extracting audio",StringComparison.OrdinalIgnoreCase)) j.AudioStatus="Previous audio export was interrupted. Try again."; }
            // Turns file-name titles back into readable ones, for example "Clip [abc123].mp4"
            // becomes "Clip [abc123]" without the extension, and the trailing bracket group and
            // its leading spaces are then removed, giving "Clip".
            foreach(Job j in jobs) { if(!string.IsNullOrEmpty(j.Title) && Regex.IsMatch(j.Title,@"\.(mp4|mkv|webm|mov)$",RegexOptions.IgnoreCase)) j.Title=Regex.Replace(Path.GetFileNameWithoutExtension(j.Title),@"\s*\[[^\]]+\]$",""); }
            // Leftover Queued or Downloading jobs are marked Interrupted because RunQueue only
            // picks up Queued jobs, so they will not restart by themselves.
            foreach(Job j in jobs.Where(j=>j.State=="Downloading"||j.State=="Queued")) {
                j.State="Interrupted";
                j.Detail="App closed before this download finished. Paste the link to retry.";
            }
            Get<ListBox>("Jobs").ItemsSource=jobs;
            Get<TextBlock>("Folder").Text=session.Folder;
            // Keeps the stored quality inside the three choices: 5 becomes 2 and -1 becomes 0.
            Get<ComboBox>("Quality").SelectedIndex=Math.Max(0,Math.Min(2,session.Quality));
            // This also replaces the Folder text set above with the active collection's
            // destination.
            InitializeCollections();
            Get<Button>("Minimize").Click+=delegate{window.WindowState=WindowState.Minimized;};
            Get<Button>("Maximize").Click+=delegate{window.WindowState=window.WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;};
            Get<Button>("Close").Click+=delegate{window.Close();};
            // A double-click toggles maximize, and a single press drags; DragMove throws
            // InvalidOperationException if the button is already released, and that case is
            // ignored.
            Get<Border>("Caption").MouseLeftButtonDown+=delegate(object sender,MouseButtonEventArgs e){ if(e.ClickCount==2) window.WindowState=window.WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized; else if(e.ButtonState==MouseButtonState.Pressed) try{ window.DragMove(); }catch(InvalidOperationException) { }; };
            Get<Button>("Play").Click+=delegate{
                Job j=Get<ListBox>("Jobs").SelectedItem as Job;
                if(j!=null&&j.HasVideo) {try{Process.Start(new ProcessStartInfo(j.FilePath){UseShellExecute=true});}catch(Exception ex){Message(ex.Message);}}
            };
            Get<Button>("CopySource").Click+=delegate{
                Job j=Get<ListBox>("Jobs").SelectedItem as Job;
                if(j!=null){try{Clipboard.SetText(j.Url);Message("Source link copied.");}catch(Exception ex){Message(ex.Message);}}
            };
            Get<Button>("Extract").Click+=async delegate{ await ExtractSelected(); };
            Get<Button>("CancelAudio").Click+=delegate{
                if(audioCancellation!=null) audioCancellation.Cancel();
            };
            Get<Button>("ShowAudio").Click+=delegate{
                Job j=Get<ListBox>("Jobs").SelectedItem as Job;
                if(j!=null&&j.HasAudio) TryOpen(j.AudioPath,true);
            };
            Get<TextBox>("Search").TextChanged+=delegate{ApplyLibraryFilter();};
            Get<ListBox>("Jobs").SelectionChanged+=delegate{
                Job j=Get<ListBox>("Jobs").SelectedItem as Job;
                window.DataContext=j;
                // The fade is skipped in preview mode and when the system has client-area
                // animations turned off.
                if(!preview&&SystemParameters.ClientAreaAnimation) Get<Border>("PreviewStage").BeginAnimation(UIElement.OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(.55,1,TimeSpan.FromMilliseconds(180)));
                if(j!=null&&!preview) LoadPreview(j,null);
            };
            Get<Button>("Retry").Click+=delegate{
                Job j=Get<ListBox>("Jobs").SelectedItem as Job;
                // Retry goes through Add, so the link is validated again and the duplicate check
                // applies.
                if(j!=null) {Get<TextBox>("Link").Text=j.Url;Add();}
            };
            Get<Button>("RefreshDetails").Click+=async delegate{
                Job j=Get<ListBox>("Jobs").SelectedItem as Job;
                if(j==null) return;
                Get<Button>("RefreshDetails").IsEnabled=false;
                try{
                    // The linked source ends the metadata request when the window closes or after
                    // 25 seconds, whichever comes first.
                    using(var cancel=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)){cancel.CancelAfter(25000);var meta=await engine.GetMetadata(j.Url,cancel.Token);ApplyMetadata(j,meta);LoadPreview(j,null);Save();Message("Post details refreshed.");}
                }catch(Exception ex){Message("Details unavailable: "+ex.Message);}finally{Get<Button>("RefreshDetails").IsEnabled=true;}
            };
            Get<Button>("Add").Click+=delegate{Add();};
            Get<TextBox>("Link").KeyDown+=delegate(object s,KeyEventArgs e){if(e.Key==Key.Return){Add();e.Handled=true;}};
            Get<Button>("Paste").Click+=delegate{try{Get<TextBox>("Link").Text=Clipboard.GetText().Trim();Get<TextBox>("Link").Focus();}catch(Exception ex){Message("Clipboard unavailable: "+ex.Message);}};
            Get<Button>("Choose").Click+=delegate{
                using(var dialog=new System.Windows.Forms.FolderBrowserDialog()){
                    dialog.Description="Choose where Social Ripper saves videos";dialog.SelectedPath=session.Folder;
                    if(dialog.ShowDialog()==System.Windows.Forms.DialogResult.OK){ session.Folder=dialog.SelectedPath; UpdateDestinationDisplay(); Save(); Message("Folder saved. New downloads will use this location."); }
                }
            };
            Get<Button>("OpenFolder").Click+=delegate{TryOpen(DownloadFolder(),false);};
            Get<Button>("Reveal").Click+=delegate{Reveal();};
            Get<ListBox>("Jobs").MouseDoubleClick+=delegate{Reveal();};
            Get<Button>("Cancel").Click+=delegate{
                Job j=Get<ListBox>("Jobs").SelectedItem as Job;
                if(j==null){Message("Select a download first.");return;}
                // Only the job being downloaded is stopped through the token; a queued job is just
                // marked Cancelled, and jobs in any other state are left alone.
                if(j==current&&cancellation!=null) cancellation.Cancel();
                else if(j.State=="Queued") {j.State="Cancelled";j.Detail="Removed from the queue.";Save();Refresh();}
            };
            Get<Button>("Clear").Click+=delegate{
                // The ToList copy is needed because removing items from the collection while
                // enumerating it would throw.
                foreach(Job j in jobs.Where(j=>j.State!="Queued"&&j.State!="Downloading").ToList()) jobs.Remove(j);
                Save();Refresh();
            };
            // Jobs added during an install stay Queued, because RunQueue returns early while
            // updating; the finally block starts the queue so they run afterwards.
            Get<Button>("Update").Click+=async delegate{
                if(busy||updating) return;
                updating=true;Get<Button>("Update").IsEnabled=false;Get<Button>("Add").IsEnabled=false;
                // Storing the source in the shared field lets the close handler cancel an install
                // the same way it cancels a download.
                cancellation=new CancellationTokenSource();
                try{await engine.Install(cancellation.Token,Message);Message("Downloader updated. Ready to rip.");}
                catch(Exception ex){Message("Update failed: "+ex.Message);}
                finally{ cancellation.Dispose();cancellation=null;updating=false;Get<Button>("Update").IsEnabled=true;Get<Button>("Add").IsEnabled=true; if(closing&&!extracting) window.Close(); else RunQueue(); }
            };
            Get<ComboBox>("Quality").SelectionChanged+=delegate{session.Quality=Get<ComboBox>("Quality").SelectedIndex;Save();};
            // While work is running, the close is refused; after a Yes, or on any later attempt
            // once closing is set, queued jobs are cancelled and both tokens are signalled. The
            // window then closes from the finally block of the last task to finish.
            window.Closing+=delegate(object s,System.ComponentModel.CancelEventArgs e){
                if(busy||updating||extracting){
                    e.Cancel=true;
                    if(closing||MessageBox.Show("Cancel active tasks and close Social Ripper?","Social Ripper",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes){
                        closing=true;
                        foreach(Job queued in jobs.Where(j=>j.State=="Queued")){queued.State="Cancelled";queued.Detail="Cancelled when closing the app.";}
                        if(cancellation!=null)cancellation.Cancel();
                        if(audioCancellation!=null)audioCancellation.Cancel();
                    }
                } else Save();
            };
            // Fires after the close has gone through, so pending background work sees the lifetime
            // token cancelled.
            window.Closed+=delegate{lifetime.Cancel();};
            // Loads thumbnails for at most the first 12 saved jobs, then fills missing details in
            // the background; preview mode does neither.
            window.Loaded+=delegate{if(!preview){foreach(Job j in jobs.Where(j=>j.State=="Saved").Take(12)) LoadPreview(j,null);EnrichHistory();}};
            if(jobs.Count>0) Get<ListBox>("Jobs").SelectedIndex=0;
            Refresh();
        }
        /// <summary>
        /// Any exception raised while validating or adding ends up as text in the message bar.
        /// </summary>
        private void Add(){
            try{
                string url=Downloader.ValidateUrl(Get<TextBox>("Link").Text);
                // Only queued or running copies count as duplicates, so a link that was saved,
                // failed or cancelled can be added again.
                if(jobs.Any(j=>j.Url==url&&(j.State=="Queued"||j.State=="Downloading"))) {Message("This video is already in your queue.");return;}
                // The folder and collection are fixed when the job is added, so changing the
                // active collection later does not move a waiting job.
                var job=new Job{Url=url,Folder=DownloadFolder(),CollectionId=session.ActiveCollectionId??"",Quality=Get<ComboBox>("Quality").SelectedIndex,Title="Getting your video...",State="Queued",Detail="Waiting its turn."};
                jobs.Insert(0,job);Get<ListBox>("Jobs").SelectedItem=job;Get<TextBox>("Link").Clear();Save();Refresh();Message("Added to queue. You can paste another link.");
                RunQueue();
            }catch(Exception ex){Message(ex.Message);}
        }

        /// <summary>
        /// async void entry point that busy guards against re-entry. New jobs are inserted at the
        /// top and the loop takes the last Queued job, so the oldest runs first: adding A then B
        /// gives [B, A], and A downloads before B.
        /// </summary>
        private async void RunQueue(){
            if(busy||updating) return;
            busy=true;Get<Button>("Update").IsEnabled=false;
            try{
                // The loop also stops once closing is set, leaving the remaining jobs as they are.
                while(!closing && (current=jobs.LastOrDefault(j=>j.State=="Queued"))!=null){
                    var job=current;job.State="Downloading";
                    // Saving before the download starts means a crash leaves the job as
                    // Downloading, which the next launch turns into Interrupted.
                    cancellation=new CancellationTokenSource();Save();Refresh();
                    try{
                        var result=await engine.Download(job.Url,job.Folder,job.Quality,cancellation.Token,
                            (p,s)=>{job.Progress=p;job.Detail=s;},
                            t=>job.Title=t,
                            m=>ApplyMetadata(job,m));
                        job.FilePath=result.Path;
                        // If the downloader reports no title, the saved file's name without its
                        // extension is used.
                        job.Title=result.Title??Path.GetFileNameWithoutExtension(result.Path);
                        job.Progress=100;
                        job.State="Saved";job.Detail="Saved to "+job.Folder;
                        LoadPreview(job,null);
                        Message("Video saved. Double-click it to show the file.");
                    }catch(OperationCanceledException){job.State="Cancelled";job.Detail="Download stopped. Partial files can be resumed by retrying the same link.";}
                    catch(Exception ex){job.State="Failed";job.Detail=ex.Message;Message("Couldn't download this video. See the reason below.");}
                    finally{cancellation.Dispose();cancellation=null;Save();Refresh();}
                }
            }finally{current=null;busy=false;Get<Button>("Update").IsEnabled=true;if(closing&&!extracting&&!updating) window.Close();}
        }

        /// <summary>
        /// Only one export runs at a time, and that check comes before the selection so the user is
        /// told why nothing happens.
        /// </summary>
        private async Task ExtractSelected(){
            Job job=Get<ListBox>("Jobs").SelectedItem as Job;
            if(extracting){Message("An audio export is already running. Finish or cancel it first.");return;}
            if(job==null||!job.CanExtract) return;
            // Proposes "<video name> - audio" in the video's own folder, with MP3 first in the
            // filter list.
            var dialog=new SaveFileDialog{
                Title="Extract audio",
                Filter="MP3 audio (*.mp3)|*.mp3|WAV audio (*.wav)|*.wav|M4A audio (*.m4a)|*.m4a",
                DefaultExt=".mp3",AddExtension=true,OverwritePrompt=true,
                FileName=Path.GetFileNameWithoutExtension(job.FilePath)+" - audio",
                InitialDirectory=Path.GetDirectoryName(job.FilePath)
            };
            if(dialog.ShowDialog(window)!=true) return;
            // Set before the extractor starts so a close request during the export is held back.
            extracting=true;job.IsExtracting=true;job.AudioProgress=0;job.AudioStatus="Extracting audio...";
            audioCancellation=new CancellationTokenSource();
            try{
                var extractor=new AudioExtractor(Path.Combine(root,"tools","ffmpeg.exe"));
                // A percentage is shown only when the duration is known; without it, the status
                // stays as plain "Extracting audio... ".
                job.AudioPath=await extractor.Extract(job.FilePath,dialog.FileName,job.Duration,audioCancellation.Token,p=>{
                    job.AudioProgress=p;
                    job.AudioStatus=p>=100?"Audio saved.":"Extracting audio... "+(job.Duration.HasValue?Math.Round(p)+"%":"");
                });
                // The format word comes from the path that was actually written, so
                // "C:\clips\a.wav" gives "WAV saved. Your video is unchanged.".
                job.AudioStatus=Path.GetExtension(job.AudioPath).TrimStart('.').ToUpperInvariant()+" saved. Your video is unchanged.";
                Message("Audio saved. Use Show audio file to find it.");
            }catch(OperationCanceledException){job.AudioStatus="Extraction cancelled. Your video is unchanged.";}
            catch(Exception ex){job.AudioStatus=ex.Message;Message(ex.Message);}
            finally{audioCancellation.Dispose();audioCancellation=null;job.IsExtracting=false;extracting=false;Save();if(closing&&!busy&&!updating)window.Close();}
        }

        private void Reveal(){
            Job j=Get<ListBox>("Jobs").SelectedItem as Job;
            if(j==null||string.IsNullOrEmpty(j.FilePath)){Message("Select a finished download to show its file.");return;}
            TryOpen(j.FilePath,true);
        }
        /// <summary>
        /// With select, the file must exist and Explorer opens with it highlighted. Without it, the
        /// folder is created first, so a collection folder that has no downloads yet can still be
        /// opened.
        /// </summary>
        private void TryOpen(string path,bool select){
            try{
                if(select) {
                    if(!File.Exists(path)) throw new IOException("The file was moved or deleted.");
                    Process.Start(new ProcessStartInfo("explorer.exe","/select,"+ProcessTools.Quote(path)){UseShellExecute=true});
                }
                else {Directory.CreateDirectory(path);Process.Start(new ProcessStartInfo("explorer.exe",ProcessTools.Quote(path)){UseShellExecute=true});}
            }catch(Exception ex){Message(ex.Message);}
        }

        /// <summary>
        /// The uploader is preferred over the channel, then an empty author. The metadata thumbnail
        /// address is passed on so LoadPreview can fetch it when nothing is cached.
        /// </summary>
        private void ApplyMetadata(Job job,VideoMetadata m){
            job.Title=m.DisplayTitle(job.Url);
            job.Author=m.Uploader??m.Channel??"";
            job.Description=m.Description??"";
            job.Duration=m.Duration;
            LoadPreview(job,m.Thumbnail);
        }

        /// <summary>
        /// Looks up details for at most six saved jobs with no description, one after another, each
        /// with a 20-second limit. A job removed from the list in the meantime is not updated, and
        /// failures are ignored so the history stays as it was.
        /// </summary>
        private async void EnrichHistory(){
            var pending=jobs.Where(j=>j.State=="Saved"&&string.IsNullOrWhiteSpace(j.Description)).Take(6).ToList();
            foreach(Job j in pending){
                if(lifetime.IsCancellationRequested) break;
                try{
                    using(var cancel=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)){cancel.CancelAfter(20000);var meta=await engine.GetMetadata(j.Url,cancel.Token);if(!lifetime.IsCancellationRequested&&jobs.Contains(j)){ApplyMetadata(j,meta);Save();}}
                }catch(Exception){}
            }
        }

        /// <summary>
        /// Tries three image sources in order: the local cache, then the remote address when one is
        /// given, then a frame taken from the downloaded file. The result is stored and saved only
        /// if the window has not closed in the meantime.
        /// </summary>
        private async void LoadPreview(Job job,string source){
            if(loadingPreviews.Contains(job)||lifetime.IsCancellationRequested)return;loadingPreviews.Add(job);
            try {
                string image=thumbnails.Find(job.Url);
                if(image==null&&!string.IsNullOrWhiteSpace(source)) image=await thumbnails.Remote(job.Url,source,lifetime.Token);
                if(image==null&&!string.IsNullOrWhiteSpace(job.FilePath)) image=await thumbnails.FromVideo(job.Url,job.FilePath,lifetime.Token);
                if(image!=null&&!lifetime.IsCancellationRequested){job.ThumbnailPath=image;Save();}
            }
            catch(OperationCanceledException) { }
            catch(Exception) { }
            finally{loadingPreviews.Remove(job);}
        }

        /// <summary>
        /// Loads jobs from the newest session file found, using the same fallback order as Read. It
        /// replaces the list in memory, applies cached thumbnails and the same title cleanup, and
        /// skips Read's validation and recovery copy.
        /// </summary>
        public void PreviewHistory(){
            string path=Path.Combine(root,"data","session-v05.json");
            if(!File.Exists(path))path=Path.Combine(root,"data","session-v04.json");
            if(!File.Exists(path))path=Path.Combine(root,"data","session-v02.json");
            if(!File.Exists(path))path=Path.Combine(root,"data","session.json");
            if(!File.Exists(path))return;
            using(var stream=File.OpenRead(path)){
                var previewSession=(Session)new DataContractJsonSerializer(typeof(Session)).ReadObject(stream);
                jobs.Clear();
                foreach(Job j in previewSession.Jobs){var found=thumbnails.Find(j.Url);if(found!=null)j.ThumbnailPath=found;if(!string.IsNullOrEmpty(j.Title)&&Regex.IsMatch(j.Title,@"\.(mp4|mkv|webm|mov)$",RegexOptions.IgnoreCase))j.Title=Regex.Replace(Path.GetFileNameWithoutExtension(j.Title),@"\s*\[[^\]]+\]$","");jobs.Add(j);}
            }
            if(jobs.Count>0)Get<ListBox>("Jobs").SelectedIndex=0;
            Refresh();
        }
        /// <summary>
        /// filtered means jobs exist but the search or collection filter hides them all, which
        /// switches the empty panel to the no-results wording.
        /// </summary>
        private void Refresh() {
            bool filtered=jobs.Count>0&&CollectionViewSource.GetDefaultView(jobs).IsEmpty;
            Get<StackPanel>("Empty").Visibility=jobs.Count==0||filtered ? Visibility.Visible : Visibility.Collapsed;
            Get<TextBlock>("EmptyHeading").Text=filtered ? "No clips found." : "A little less scrolling.";
            Get<TextBlock>("EmptySubtitle").Text=filtered ? "Try a title, creator or platform." : "A little more keeping.";
            Get<TextBlock>("EmptyCaption").Text=filtered ? "" : "Your clips will show up here.";
            // With 3 saved, 1 queued and 1 downloading, this shows "3 saved  /  2 in queue", and
            // SavedCount shows "03".
            Get<TextBlock>("Count").Text=jobs.Count(j=>j.State=="Saved")+" saved  /  "+jobs.Count(j=>j.State=="Queued"||j.State=="Downloading")+" in queue";
            Get<TextBlock>("SavedCount").Text=jobs.Count(j=>j.State=="Saved").ToString("00");
        }
        /// <summary>
        /// Uses the first file found among session-v05, v04, v02 and session.json. When none
        /// exists, defaults are returned without a message.
        /// </summary>
        private Session Read(){
            if(preview)return new Session();
            string path=Path.Combine(root,"data","session-v05.json");
            if(!File.Exists(path))path=Path.Combine(root,"data","session-v04.json");
            if(!File.Exists(path))path=Path.Combine(root,"data","session-v02.json");
            if(!File.Exists(path))path=Path.Combine(root,"data","session.json");
            try {
                if(File.Exists(path)) {
                    using(FileStream stream=File.OpenRead(path)) {
                        var loaded=(Session)new DataContractJsonSerializer(typeof(Session)).ReadObject(stream);
                        // A missing or relative download folder counts as unreadable, so it goes
                        // through the same recovery path as a parse error.
                        if(loaded==null||string.IsNullOrWhiteSpace(loaded.Folder)||!Path.IsPathRooted(loaded.Folder)) throw new IOException("Invalid settings");
                        return loaded;
                    }
                }
            }catch {
                // The bad file is copied aside with a timestamp suffix before defaults are used,
                // so Save does not lose the user's data by overwriting it.
                try { File.Copy(path,path+".unreadable-"+DateTime.Now.ToString("yyyyMMddHHmmss"),true); } catch { }
                Message("Settings could not be read. Defaults restored; a recovery copy was kept where possible.");
            }
            return new Session();
        }
        /// <summary>
        /// Always writes session-v05.json, so older file names are only ever read. It writes to a
        /// .tmp file first and then swaps it in, keeping the previous file as .bak, so a failed
        /// write does not leave a half-written session.
        /// </summary>
        private void Save(){
            if(preview)return;
            try{
                session.Jobs=jobs.ToList();
                string dataDirectory=Path.Combine(root,"data");Directory.CreateDirectory(dataDirectory);
                string path=Path.Combine(dataDirectory,"session-v05.json"),temp=path+".tmp";
                using(FileStream stream=File.Create(temp))new DataContractJsonSerializer(typeof(Session)).WriteObject(stream,session);
                if(File.Exists(path))File.Replace(temp,path,path+".bak");else File.Move(temp,path);
            }catch(Exception ex){Message("Could not save settings: "+ex.Message);}
        }

        /// <summary>
        /// Builds the collection lists and attaches their handlers. Those handlers are attached
        /// before the picker's starting value is set, so that assignment runs the filter,
        /// destination update and save once. An active id that no longer exists falls back to "All
        /// clips".
        /// </summary>
        private void InitializeCollections(){
            if(session.Collections==null) session.Collections=new List<Collection>();
            collectionChoices=new ObservableCollection<Collection>();
            collectionChoices.Add(new Collection{Id="",Name="All clips"});
            assignmentChoices=new ObservableCollection<Collection>();
            assignmentChoices.Add(new Collection{Id="",Name="Unfiled"});
            foreach(Collection c in session.Collections){collectionChoices.Add(c);assignmentChoices.Add(c);}
            ComboBox picker=Get<ComboBox>("CollectionPicker");picker.ItemsSource=collectionChoices;picker.DisplayMemberPath="Name";picker.SelectedValuePath="Id";
            ComboBox assign=Get<ComboBox>("AssignCollection");assign.ItemsSource=assignmentChoices;assign.DisplayMemberPath="Name";assign.SelectedValuePath="Id";
            picker.SelectionChanged+=delegate{Collection c=picker.SelectedItem as Collection;session.ActiveCollectionId=c==null?"":c.Id;ApplyLibraryFilter();UpdateDestinationDisplay();Save();};
            Get<Button>("NewCollection").Click+=delegate{ShowNewCollectionDialog();};
            // A second selection handler on the job list, separate from the one in the
            // constructor, shows the selected clip's collection without raising a move.
            Get<ListBox>("Jobs").SelectionChanged+=delegate{syncingAssignment=true;Job j=Get<ListBox>("Jobs").SelectedItem as Job;assign.SelectedValue=j==null?"":(j.CollectionId??"");syncingAssignment=false;};
            // Moving a clip only changes its CollectionId and saves it; the file on disk is not
            // moved.
            assign.SelectionChanged+=delegate{if(syncingAssignment)return;Job j=Get<ListBox>("Jobs").SelectedItem as Job;if(j==null)return;Collection c=assign.SelectedItem as Collection;string id=c==null?"":c.Id;j.CollectionId=id;Save();ApplyLibraryFilter();Message(id.Length==0?"Clip moved to Unfiled.":"Clip added to collection. Its existing file stays where it is.");};
            picker.SelectedValue=collectionChoices.Any(c=>c.Id==session.ActiveCollectionId)?session.ActiveCollectionId:"";
            UpdateDestinationDisplay();
        }

        /// <summary>
        /// The name is checked against existing collections ignoring case, so "Trips" and "trips"
        /// clash and raise an ArgumentException. The id is a 32-character hex GUID, and selecting
        /// the new collection in the picker also runs the picker's own handler.
        /// </summary>
        public Collection CreateCollection(string input){
            string name=CollectionFolders.ValidateName(input);
            if(session.Collections.Any(c=>string.Equals(c.Name,name,StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("A collection with this name already exists.");
            Collection created=new Collection{Id=Guid.NewGuid().ToString("N"),Name=name};
            session.Collections.Add(created);collectionChoices.Add(created);assignmentChoices.Add(created);
            Get<ComboBox>("CollectionPicker").SelectedItem=created;session.ActiveCollectionId=created.Id;
            ApplyLibraryFilter();UpdateDestinationDisplay();Save();
            return created;
        }

        /// <summary>
        /// With no active collection, or an id that matches none, downloads go to the base folder;
        /// otherwise they go to the collection's folder under it.
        /// </summary>
        public string DownloadFolder(){
            Collection active=session.Collections==null?null:session.Collections.FirstOrDefault(c=>c.Id==session.ActiveCollectionId);
            return active==null?session.Folder:CollectionFolders.Destination(session.Folder,active.Name);
        }

        private void UpdateDestinationDisplay(){Get<TextBlock>("Folder").Text=DownloadFolder();Get<TextBlock>("Folder").ToolTip="New downloads are saved here.";}

        /// <summary>
        /// The filter captures the query and collection at call time, so it is rebuilt on every
        /// search or collection change. Matching is case-insensitive on title, author and platform,
        /// so "cat" matches a title of "Catnap".
        /// </summary>
        private void ApplyLibraryFilter(){
            if(jobs==null)return;
            string query=Get<TextBox>("Search").Text.Trim();
            string collection=session.ActiveCollectionId??"";
            CollectionViewSource.GetDefaultView(jobs).Filter=item=>{
                Job j=(Job)item;
                return (collection.Length==0||j.CollectionId==collection) && (query.Length==0 || (((j.Title??"")+" "+j.Author+" "+j.PlatformName).IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0));
            };
            Refresh();
        }

        /// <summary>
        /// Modal dialog that stays open when CreateCollection raises an error, showing the message
        /// under the box; Enter submits, Escape cancels, and setting DialogResult closes it.
        /// </summary>
        private void ShowNewCollectionDialog(){
            Window dialog=new Window{
                Owner=window,Title="New collection",Width=410,Height=280,ResizeMode=ResizeMode.NoResize,WindowStyle=WindowStyle.None,
                WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=new SolidColorBrush(Color.FromRgb(27,30,32)),Foreground=window.Foreground,FontFamily=window.FontFamily,Resources=window.Resources
            };
            StackPanel panel=new StackPanel{Margin=new Thickness(25)};
            panel.Children.Add(new TextBlock{Text="New collection",FontSize=21,FontWeight=FontWeights.SemiBold});
            panel.Children.Add(new TextBlock{Text="A separate folder for a project or an idea.",FontSize=12,Foreground=new SolidColorBrush(Color.FromRgb(169,176,180)),Margin=new Thickness(0,8,0,16)});
            TextBox input=new TextBox{FontSize=14,ToolTip="Collection name"};panel.Children.Add(input);
            TextBlock error=new TextBlock{Foreground=new SolidColorBrush(Color.FromRgb(255,164,164)),FontSize=11,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0)};panel.Children.Add(error);
            StackPanel buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,16,0,0)};
            Button cancel=new Button{Content="Cancel",Margin=new Thickness(0,0,8,0)};cancel.Click+=delegate{dialog.DialogResult=false;};
            Button create=new Button{Content="Create",Style=window.FindResource("Primary") as Style};
            Action submit=delegate{
                try{CreateCollection(input.Text);dialog.DialogResult=true;Message("Collection created. New downloads will use its folder.");}
                catch(Exception ex){error.Text=ex.Message;}
            };
            create.Click+=delegate{submit();};
            input.KeyDown+=delegate(object sender,KeyEventArgs e){ if(e.Key==Key.Return){submit();e.Handled=true;} else if(e.Key==Key.Escape) dialog.DialogResult=false; };
            buttons.Children.Add(cancel);buttons.Children.Add(create);panel.Children.Add(buttons);
            dialog.Content=new Border{BorderBrush=new SolidColorBrush(Color.FromRgb(66,74,79)),BorderThickness=new Thickness(1),Child=panel};
            dialog.Loaded+=delegate{input.Focus();};
            dialog.ShowDialog();
        }
    }
}
