using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garvorio.Services
{
	public interface IDataStore
	{
		Task<bool> AddItemAsync<T>(T item);
		Task<T> GetItemAsync<T>(string id);
		Task<bool> UpdateItemAsync<T>(T item);
		Task<bool> DeleteItemAsync<T>(string id);
		/// <summary>
		/// The timeout default is DEFAULT_HTTP_TIMEOUT, as in IRestService.GetAll; forceRefresh and
		/// endpointParam are optional.
		/// </summary>
		Task<IEnumerable<T>> GetItemsAsync<T>(bool forceRefresh = false, string endpointParam = null, double timeout = Utils.Constants.DEFAULT_HTTP_TIMEOUT);
	}
}
