/*
 * Sends a request to the MSS service and returns its typed rows, either from a request object or
 * from a dictionary.
 */
using Allabex.Orchard.Libs.MssServiceClient.Models;

namespace Allabex.Orchard.Libs.MssServiceClient.Service;

/// <summary>
///     Транспорт запросов к сервису МСС
/// </summary>
public interface IMssServiceHttpClient
{
    Task<ServiceResponse<T>> FetchDataAsync<T>(ServiceRequestObject requestObject) where T : ServiceResponseRow;
    /// <summary>
    /// The dictionary and root name match the arguments of XmlHelper.DictionaryToXmlDocument.
    /// </summary>
    Task<ServiceResponse<T>> FetchDataByDictAsync<T>(Dictionary<string, object> dict, string rootName, Guid guid) where T : ServiceResponseRow;
}
