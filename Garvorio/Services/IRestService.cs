/*
 * Declares the client for the remote service: reachability and Wi-Fi or cellular checks, generic
 * list, get, post, delete and update calls keyed by endpoint and id, login and registration
 * returning LoginReply, credential and header handling, inference on a media file, training
 * requests and asset downloads as streams.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using Garvorio.Models;
using System.IO;

namespace Garvorio.Services
{
    public interface IRestService
    {
        Task<bool> GarvoRioReachable();

        bool HasWifi();
        bool HasCellular();

        Task<List<T>> GetAll<T>(string endpoint, double timeout = Utils.Constants.DEFAULT_HTTP_TIMEOUT);

        Task<T> Get<T>(string endpoint, string id);

        Task<bool> Delete(string endpoint, string id);

        Task<T> Post<T>(string endpoint, T entity);

        Task<LoginReply> Login(string username, string password);
        Task<LoginReply> Register(string username, string password, string email);

        void UpdateAuthentication(string username, string password);
        void ClearHeader(string headerName);
        /// <summary>
        /// T must derive from NameBase and have a parameterless constructor.
        /// </summary>
        Task<T> Infer<T>(string modelId, MediaFile file) where T : NameBase, new();
        Task Update<T>(T inf) where T : Base;

        Task<TrainingRequest> AddTrainingRequest(TrainingRequest req);
        Task<Stream> Download(string modelId, string assetType);
    }
}
