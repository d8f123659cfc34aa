/*
 * Entry point that loads the main window from App.xaml at runtime, sets its icon, and fits it to
 * the screen work area. It then either runs the app or renders the layout to a PNG and exits. With
 * no arguments, an already running instance is activated instead. Any startup exception is written
 * to a file and reported, and the exit code is 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SocialRipper {
 public class Program {
  [STAThread]
  public static int Main(string[] args) {
   try {
    // The single-instance check runs only with no arguments, so preview runs can start alongside a
    // running window.
    if (args.Length == 0 && InstanceWindow.ActivateExisting()) return 0;
    RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
    var root = AppDomain.CurrentDomain.BaseDirectory;
    var app = new Application();
    Window w;
    using (var xamlStream = File.OpenRead(Path.Combine(root, "App.xaml")))
     w = (Window)XamlReader.Load(xamlStream, new ParserContext { BaseUri = new Uri(Path.Combine(root, "App.xaml"), UriKind.Absolute) });
    // The native handle exists only once SourceInitialized fires, so marking the instance waits
    // for this event.
    w.SourceInitialized += delegate { InstanceWindow.Mark(new WindowInteropHelper(w).Handle); };
    using (var iconStream = File.OpenRead(Path.Combine(root, "assets", "SocialRipper-split-v2.ico")))
     w.Icon = new IconBitmapDecoder(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames.OrderByDescending(f => f.PixelWidth).First();
    w.MaxHeight = SystemParameters.WorkArea.Height;
    w.MaxWidth = SystemParameters.WorkArea.Width;
    // The 32-pixel margin keeps the default size from filling the whole work area.
    w.Height = Math.Min(w.Height, SystemParameters.WorkArea.Height - 32);
    w.Width = Math.Min(w.Width, SystemParameters.WorkArea.Width - 32);
    // Both flags need an output path in args[1]; a flag given alone falls through to a normal
    // interactive run.
    var preview = args.Length >= 2 && (args[0] == "--render-preview" || args[0] == "--render-history");
    var controller = new Controller(w, root, preview);
    if (preview && args[0] == "--render-history") controller.PreviewHistory();
    if (preview) {
     // An invalid width or height makes int.Parse throw, which the catch below turns into exit
     // code 1.
     int width = args.Length > 2 ? int.Parse(args[2]) : 1280, height = args.Length > 3 ? int.Parse(args[3]) : 880;
     // The window is never shown in preview, so layout is forced by hand at the requested size
     // before rendering.
     w.Width = width; w.Height = height; w.Measure(new System.Windows.Size(width, height)); w.Arrange(new System.Windows.Rect(0, 0, width, height)); w.UpdateLayout();
     var content = (System.Windows.FrameworkElement)w.Content;
     content.Measure(new System.Windows.Size(width, height)); content.Arrange(new System.Windows.Rect(0, 0, width, height)); content.UpdateLayout();
     var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
     // The dark backdrop is rendered first, so transparent areas of the window come out on that
     // color.
     var backdrop = new DrawingVisual(); using (var c = backdrop.RenderOpen()) c.DrawRectangle(new SolidColorBrush(Color.FromRgb(16, 16, 23)), null, new System.Windows.Rect(0, 0, width, height));
     bitmap.Render(backdrop); bitmap.Render(content);
     var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using (var stream = File.Create(args[1])) encoder.Save(stream);
     return 0;
    }
    return app.Run(w);
   } catch (Exception ex) { try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "output", "startup-error.txt"), ex.ToString()); } catch {} if (args.Length > 0) Console.Error.WriteLine(ex); else System.Windows.MessageBox.Show(ex.Message, "Social Ripper", MessageBoxButton.OK, MessageBoxImage.Hand); return 1; }
  }
 }
}
