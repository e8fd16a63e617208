// Stand-in for Xam.Plugin.Media (not served by NuGet here): gallery and camera both hand back the
// newest picture in the device's gallery (the MyPictures folder); none there means the user
// cancelled (null).
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public class CrossMedia
    {
        public static CrossMedia Current { get; } = new CrossMedia();

        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null) => Task.FromResult(Newest());

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) => Task.FromResult(Newest());

        static MediaFile Newest()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            var newest = Directory.Exists(folder) ? new DirectoryInfo(folder).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault() : null;
            return newest == null ? null : new MediaFile(newest.FullName);
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Full, Medium }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
        public bool RotateImage { get; set; }
    }

    public class StoreCameraMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
        public bool RotateImage { get; set; }
        public bool SaveToAlbum { get; set; }
    }

    public class MediaFile : IDisposable
    {
        public MediaFile(string path) { Path = path; }

        public string Path { get; }

        public Stream GetStream() => File.OpenRead(Path);

        // The gallery's pictures are stored upright (rotation 0).
        public Stream GetStreamWithImageRotatedForExternalStorage() => GetStream();

        // Each stream is opened by its caller, so the file holds nothing open itself.
        public void Dispose() { }
    }
}
