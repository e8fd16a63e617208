/*
 * Read-only data store backed by the REST service: reads map an entity type to a server endpoint
 * and go through IRestService, while add, update and delete return false without contacting
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Garvorio.Models;
using System.Net.NetworkInformation;
using System.Net.Http;
using Xamarin.Forms;

namespace Garvorio.Services
{
    public class ModelsDataStore : IDataStore
    {
        /// <summary>
        /// Resolved once from DependencyService when the store is created.
        /// </summary>
        readonly IRestService _restService = DependencyService.Get<IRestService>();

        public ModelsDataStore()
        {
        }
        public Task<bool> AddItemAsync<T>(T item)
        {
            return Task.FromResult(false);
        }

        public Task<bool> DeleteItemAsync<T>(string id)
        {
            return Task.FromResult(false);
        }

        public async Task<IEnumerable<T>> GetItemsAsync<T>(bool forceRefresh = false, string endpointParam = null, double timeout = Utils.Constants.DEFAULT_HTTP_TIMEOUT)
        {
            string endpoint;
            // A non-empty endpointParam overrides the type mapping: GetItemsAsync<Dataset>()
            // requests "datasets", but the same call with endpointParam "models" requests
            // "models".
            if (!string.IsNullOrEmpty(endpointParam))
            {
                endpoint = endpointParam;
            }
            else
            {
                endpoint = GetEndpoint<T>();
            }
            return await _restService.GetAll<T>(endpoint, timeout);
        }

        public async Task<T> GetItemAsync<T>(string id)
        {
            // For Model and id "abc" this requests {BaseUrl}/models/abc.
            var endpoint = GetEndpoint<T>();
            return await _restService.Get<T>(endpoint, id);
        }

        public Task<bool> UpdateItemAsync<T>(T item)
        {

            return Task.FromResult(false);
        }

        /// <summary>
        /// Only Model and Dataset are mapped and any other type throws NotImplementedException, so
        /// reading a list of another type needs endpointParam, and GetItemAsync cannot serve other
        /// types at all.
        /// </summary>
        string GetEndpoint<T>()
        {
            string endpoint;
            var type = typeof(T);
            if (type == typeof(Garvorio.Models.Model))
            {
                endpoint = "models";
            }
            else if (type == typeof(Garvorio.Models.Dataset))
            {
                endpoint = "datasets";
            }
            else
            {
                throw new NotImplementedException("Unsupported entity");
            }
            return endpoint;
        }
    }
}
