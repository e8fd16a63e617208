/*
 * Declares one async hook turning image bytes plus a rotation into prepared bytes.
 */
using System.Threading.Tasks;

namespace Garvorio.Services
{
    public interface IPlatformService
    {
        Task<byte[]> PrepareImage(byte[] originalImage, double rotation);
    }
}
