/*
 * Declares prediction over image streams, object detection and classification, plus setup from a
 * downloaded Model and stream compilation.
 */
using Garvorio.Models;
using System.Threading.Tasks;
using System.IO;

namespace Garvorio.Services
{
    public interface IPredictionService
    {
        void InitDownloadedModel(Models.Model model);
        Task<Detection> ObjectDetection(Stream imageStream);
        Task<Inference> ClassifyImage(Stream imageStream);

        string CompileStream(Stream stream, string fromFilename, string toFilename);
        string IoSBundle();

    }
}
