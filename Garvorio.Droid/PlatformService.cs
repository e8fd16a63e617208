using System;
using System.IO;
using System.Threading.Tasks;
using Android.Graphics;
using System.Runtime.InteropServices.ComTypes;
using Garvorio.Services;
using File = Java.IO.File;


namespace Garvorio.Droid
{
    public class PlatformService: BasePlatformService
    {

        public override async Task<byte[]> PrepareImage(byte[] originalImage, double rotation)
        {
            var adjustedImage = await base.PrepareImage(originalImage, rotation);
            
            using (var rawBitmap = await BitmapFactory.DecodeByteArrayAsync(adjustedImage, 0, adjustedImage.Length))
            {
                var rotatedImage = this.RotateImage((int)rotation, rawBitmap);
                // The source can be recycled here unless RotateImage returned the source itself,
                // as it does for a zero rotation.
                if (rotatedImage != rawBitmap)
                    rawBitmap.Recycle();

                var resampledHeight = 1024;

                // The width is computed as 1024 × width / height of the rotated bitmap while the
                // height is fixed at 1024, so the aspect ratio is kept. For example, a 3000 × 4000
                // source gives 768 × 1024, or 1365 × 1024 when rotated by 90 degrees.
                var resampledWidth = (resampledHeight * rotatedImage.Width) / rotatedImage.Height;
                using (var resampledBitmap = Bitmap.CreateScaledBitmap(rotatedImage, resampledWidth, resampledHeight, true))
                {
                    MemoryStream resampledStream = new MemoryStream();
                    // PNG is lossless, so the quality value of 100 has no effect on the output.
                    resampledBitmap.Compress(Bitmap.CompressFormat.Png, 100, resampledStream);

                    var resampledBytes = resampledStream.ToArray();
                    resampledBitmap.Recycle();
                    rotatedImage.Recycle();

                    return resampledBytes;
                }
            }
        }

        private Bitmap RotateImage(int angle, Bitmap source)
        {
            Matrix matrix = new Matrix();
            matrix.PostRotate(angle);
            // Rotating by a non-multiple of 90 grows the bitmap to hold the rotated corners. The
            // final true enables filtering.
            return Bitmap.CreateBitmap(source, 0, 0, source.Width, source.Height, matrix, true);
        }
    }
}
