// Stand-in for Xamarin.CommunityToolkit's CameraView (not served by NuGet here): the camera sees
// the device's gallery (the MyPictures folder). It becomes available once its page has appeared,
// and its shutter captures the newest picture there, rotation 0.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.UI.Views")]

namespace Xamarin.CommunityToolkit.UI.Views
{
    /// <summary>
    /// Capture mode, flash and zoom are stored as bindable properties, but nothing here reads them,
    /// so they never change what the shutter delivers. The toolkit's camera applies all three:
    /// video mode records video, and flash and zoom affect the shot.
    /// </summary>
    public enum CameraCaptureMode { Default, Photo, Video }

    public enum CameraFlashMode { Off, On, Auto, Torch }

    public class MediaCapturedEventArgs : EventArgs
    {
        internal MediaCapturedEventArgs(byte[] imageData, double rotation)
        {
            ImageData = imageData;
            Rotation = rotation;
            Image = ImageSource.FromStream(() => new MemoryStream(imageData));
        }

        public ImageSource Image { get; }
        public byte[] ImageData { get; }
        public double Rotation { get; }
    }

    public class CameraView : View
    {
        public static readonly BindableProperty CaptureModeProperty = BindableProperty.Create(nameof(CaptureMode), typeof(CameraCaptureMode), typeof(CameraView), CameraCaptureMode.Default);
        public static readonly BindableProperty FlashModeProperty = BindableProperty.Create(nameof(FlashMode), typeof(CameraFlashMode), typeof(CameraView), CameraFlashMode.Off);
        public static readonly BindableProperty ZoomProperty = BindableProperty.Create(nameof(Zoom), typeof(double), typeof(CameraView), 1d);

        public CameraCaptureMode CaptureMode { get => (CameraCaptureMode)GetValue(CaptureModeProperty); set => SetValue(CaptureModeProperty, value); }
        public CameraFlashMode FlashMode { get => (CameraFlashMode)GetValue(FlashModeProperty); set => SetValue(FlashModeProperty, value); }
        public double Zoom { get => (double)GetValue(ZoomProperty); set => SetValue(ZoomProperty, value); }
        /// <summary>
        /// This is fixed at 10 here, while the toolkit's view reports the limit of the device's own
        /// camera.
        /// </summary>
        public double MaxZoom => 10;

        public ICommand ShutterCommand { get; }

        public event EventHandler<bool> OnAvailable;
        public event EventHandler<MediaCapturedEventArgs> MediaCaptured;

        public CameraView()
        {
            ShutterCommand = new Command(Shutter);
        }

        void Shutter()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            var newest = Directory.Exists(folder) ? new DirectoryInfo(folder).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault() : null;
            if (newest != null)
                MediaCaptured?.Invoke(this, new MediaCapturedEventArgs(File.ReadAllBytes(newest.FullName), 0));
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            WatchForPage(this);
        }

        // Finds the page this view sits on; while an ancestor has no parent yet (the page is still
        // being built), waits for that ancestor to get one.
        void WatchForPage(Element element)
        {
            while (!(element is Page) && element.Parent != null)
                element = element.Parent;
            if (element is Page page)
            {
                page.Appearing += (s, e) => OnAvailable?.Invoke(this, true);
                return;
            }
            PropertyChangedEventHandler parentSet = null;
            parentSet = (s, e) =>
            {
                if (e.PropertyName != nameof(Parent) || element.Parent == null)
                    return;
                element.PropertyChanged -= parentSet;
                WatchForPage(element);
            };
            element.PropertyChanged += parentSet;
        }
    }
}
