/*
 * Reads and writes image files by name in the app's local application data folder, overwriting any
 * file that has the same name.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.CommunityToolkit.Extensions;

namespace Garvorio.Services
{
    public class FileService
    {
        string GetFileLocation(string filename)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), filename);
        }

        public FileService() { }

        public void SaveImage(string filename, byte[] bytes)
        {
            File.WriteAllBytes(GetFileLocation(filename), bytes);
        }

        public async Task SaveImage(string filename, Stream stream)
        {
            // The stream is copied from its current position into memory, then written in a single
            // call.
            var bytes = await StreamToByteArray(stream);
            SaveImage(filename, bytes);
        }

        public byte[] LoadImage(string filename)
        {
            // File.ReadAllBytes throws when the named file does not exist.
            return File.ReadAllBytes(GetFileLocation(filename));
        }

        public async Task<byte[]> StreamToByteArray(Stream stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                await stream.CopyToAsync(ms);

                return ms.ToArray();
            }
        }
    }
}
