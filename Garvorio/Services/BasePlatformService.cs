/*
 * Default platform service whose virtual PrepareImage returns the given bytes unchanged on a
 * worker task and ignores rotation; platforms can override it.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using SkiaSharp;

namespace Garvorio.Services
{
    public class BasePlatformService : IPlatformService
    {
        public BasePlatformService() { }

        public virtual async Task<byte[]> PrepareImage(byte[] originalImage, double rotation)
        {
            return await Task.Run(() =>
            {
                return originalImage;
            });
        }
    }
}
