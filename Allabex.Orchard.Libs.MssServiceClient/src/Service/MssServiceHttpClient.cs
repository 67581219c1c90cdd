/*
 * Builds the XML envelope the service expects, sends it, and parses the reply into
 * ServiceResponse<T>. FetchDataAsync fills innerRequestTemplate with the object name, guid and one
 * value element per entry. It embeds that as CDATA in requestTemplate along with the license key,
 * and goes through an in-memory cache keyed by GetCacheKey(), with a per-key semaphore so
 * concurrent callers for one key run one at a time. FetchDataByDictAsync builds the inner document
 * with XmlHelper and skips cache and semaphore. readFromService posts the envelope gzip-compressed
 * and base64-encoded with the database connection fields.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using Allabex.Orchard.Libs.MssServiceClient.Models;
using Allabex.Orchard.Libs.MssServiceClient.Options;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Allabex.Orchard.Libs.MssServiceClient.Service;

internal class MssServiceHttpClient : IMssServiceHttpClient
{
    /// <summary>
    /// The "???" attributes are placeholders that are overwritten by SetAttribute before sending.
    /// The vartext under sys_bpms_docs_clob gets the inner request as CDATA, and the sys_license
    /// vartext gets the license key as text.
    /// </summary>
    private static readonly string requestTemplate =
        "<?xml version=\"1.0\" encoding=\"windows-1251\"?>\r\n" +
        "<bpms_macro_request>\r\n" +
        "<macro>\r\n" +
        "<proc name=\"ImportFromService\" type=\"service\"/>\r\n" +
        "</macro>\r\n" +
        "<data>\r\n" +
        "<sys_bpms_docs>\r\n" +
        "<row guiddoc=\"???\" vartext_id=\"1\"/>\r\n" +
        "</sys_bpms_docs>\r\n" +
        "<sys_bpms_docs_clob>\r\n" +
        "<row>\r\n" +
        "<vartext id=\"1\" is_binary=\"0\" filename=\"request.xml\"></vartext>\r\n" +
        "</row>\r\n" +
        "</sys_bpms_docs_clob>\r\n" +
        "<sys_license>\r\n" +
        "<row>\r\n" +
        "<vartext id=\"SUBKEY_ID=KS\"></vartext>\r\n" +
        "</row>\r\n" +
        "</sys_license>\r\n" +
        "</data>\r\n" +
        "</bpms_macro_request>";

    private static readonly string innerRequestTemplate =
        "<?xml version=\"1.0\" encoding=\"windows-1251\"?>\r\n" +
        "<requests>\r\n" +
        "<get object=\"???\">\r\n" +
        "<doc guid=\"???\">\r\n" +
        "</doc>\r\n" +
        "</get>\r\n" +
        "</requests>";

    /// <summary>
    /// Static, so callers share one semaphore per key across all instances of this class.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> CacheSemaphores = new();
    private readonly HttpClient httpClient;
    private readonly ILogger logger;
    private readonly IMemoryCache memoryCache;
    private readonly MssServiceConfig mssServiceConfig;

    public MssServiceHttpClient(HttpClient httpClient, IOptions<MssServiceConfig> options, IMemoryCache memoryCache, ILogger<MssServiceHttpClient> logger)
    {
        this.httpClient = httpClient;
        this.memoryCache = memoryCache;
        mssServiceConfig = options.Value;
        this.logger = logger;
    }

    public Task<ServiceResponse<T>> FetchDataByDictAsync<T>(Dictionary<string, object> dict, string rootName,Guid guid) where T : ServiceResponseRow
    {
        XmlDocument xdocRequest = XmlHelper.DictionaryToXmlDocument(dict,rootName);
        XmlDocument xdoc = new XmlDocument();
        // A fresh envelope is parsed from the template on each call, so no document is shared
        // between concurrent requests.
        xdoc.LoadXml(requestTemplate);
        ((XmlElement)xdoc.DocumentElement["data"]["sys_bpms_docs"]["row"]).SetAttribute("guiddoc",
            guid.ToString());
        xdoc.DocumentElement["data"]["sys_bpms_docs_clob"]["row"]["vartext"].AppendChild(xdoc.CreateCDataSection(xdocRequest.OuterXml));
        xdoc.DocumentElement["data"]["sys_license"]["row"]["vartext"].InnerText =
            mssServiceConfig.LicenseKey;
        string data = xdoc.OuterXml;
        return readFromService<T>(data);
    }

    public async Task<ServiceResponse<T>> FetchDataAsync<T>(ServiceRequestObject requestObject)
        where T : ServiceResponseRow
    {
        var cacheKey = requestObject.GetCacheKey();

        var semaphore = CacheSemaphores.GetOrAdd(
            cacheKey,
            (k) => new SemaphoreSlim(1, 1)
        );
        // Callers for the same key wait here, so a second caller for a key in flight finds the
        // first one's result in the cache instead of calling the service again.
        await semaphore.WaitAsync();
        ServiceResponse<T>? ret;
        try
        {
            //Попытка получить ответ из кэша
            if (memoryCache.TryGetValue(cacheKey, out ret) && ret?.Error == false)
                return ret;

            XmlDocument xdocRequest = new();
            xdocRequest.LoadXml(innerRequestTemplate);
            ((XmlElement)xdocRequest.DocumentElement["get"]).SetAttribute("object", requestObject.ObjectName);
            ((XmlElement)xdocRequest.DocumentElement["get"]["doc"]).SetAttribute("guid",
                requestObject.Guid.ToString());
            foreach (var value in requestObject.Values)
            {
                var elemValue = xdocRequest.CreateElement("value");
                elemValue.SetAttribute("name", value.Key);
                // InnerText escapes the value as XML text, so characters like "<" or "&" in a
                // value can't break the inner document.
                elemValue.InnerText = value.Value;
                xdocRequest.DocumentElement["get"]["doc"].AppendChild(elemValue);
            }

            XmlDocument xdoc = new();
            xdoc.LoadXml(requestTemplate);
            ((XmlElement)xdoc.DocumentElement["data"]["sys_bpms_docs"]["row"]).SetAttribute("guiddoc",
                requestObject.Guid.ToString());
            xdoc.DocumentElement["data"]["sys_bpms_docs_clob"]["row"]["vartext"]
                .AppendChild(xdoc.CreateCDataSection(xdocRequest.OuterXml));
            xdoc.DocumentElement["data"]["sys_license"]["row"]["vartext"].InnerText =
                mssServiceConfig.LicenseKey;
            var data = xdoc.OuterXml;

            ret = await readFromService<T>(data);
            if (ret.Error)
            {
                logger.LogError("Ошибка сервиса MSS: " + ret.ErrorMessage);
            }
            //Сохранение ответа в кэш
            if (mssServiceConfig.HttpMemoryCacheLifeTimeMinutes > 0)
                memoryCache.Set(cacheKey, ret, TimeSpan.FromMinutes(mssServiceConfig.HttpMemoryCacheLifeTimeMinutes));
        }
        finally
        {
            semaphore.Release();
            CacheSemaphores.TryRemove(cacheKey, out var _);
        }
        return ret;
    }

    private async Task<ServiceResponse<T>> readFromService<T>(string data) where T : ServiceResponseRow
    {
        // The response starts as an error, so a non-success HTTP status returns Error = true with
        // Rows unset.
        var ret = new ServiceResponse<T> { Error = true };
        var baseUrl = new Uri(mssServiceConfig.Url);
        var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            { "dbServer", mssServiceConfig.DbServer },
            { "dbName", mssServiceConfig.DbName },
            { "dataSourceType", mssServiceConfig.DataSourceType },
            { "password", mssServiceConfig.Password },
            { "userName", mssServiceConfig.UserName },
            { "data", Convert.ToBase64String(PackToArray(Encoding.UTF8.GetBytes(data))) }
        });

        logger.LogInformation($"dbServer: {mssServiceConfig.DbServer}, dbName: {mssServiceConfig.DbName}, userName: {mssServiceConfig.UserName}");
        var response = await httpClient.PostAsync(baseUrl.ToString() + "/ExecuteMacroSignIn", content);
        if (response.IsSuccessStatusCode)
        {
            var xdoc = new XmlDocument();
            using (var stream = response.Content.ReadAsStream())
            {
                // The StreamReader detects the encoding from a byte-order mark when there is one.
                using (var xmlReader = XmlReader.Create(new StreamReader(stream, true)))
                {
                    xdoc.Load(xmlReader);
                }
            }

            // Error is false only when param has error="0"; a missing param element gives null and
            // an absent attribute gives an empty string, and both count as errors.
            ret.Error = xdoc.DocumentElement?["param"]?.GetAttribute("error") != "0";
            ret.ErrorMessage = xdoc.DocumentElement?["param"]?.GetAttribute("errormsg");
            ret.Protocol = xdoc.DocumentElement?["data"]?["sys_protocols"]?["row"]?.GetAttribute("xmldata");
            var json = xdoc.DocumentElement?["data"]?["sys_bpms_docs_clob"]?["row"]?.InnerText;

            // A missing payload or the literal "{}" gives an empty list; any other text must be a
            // JSON array of T, or Deserialize throws.
            if (json != null && json != "{}")
                ret.Rows = JsonSerializer.Deserialize<List<T>>(json);
            else
            {
                ret.Rows = new List<T>();
            }

            return ret;
        }

        logger.LogError($"MssClientStatus: {response.StatusCode} - {await response.Content.ReadAsStringAsync()}");

        return ret;
    }

    private MemoryStream Pack(byte[] bytes)
    {
        var ms = new MemoryStream();
        // leaveOpen is true so the MemoryStream survives disposing the GZipStream, and closing the
        // GZipStream first writes the gzip footer before the stream is rewound.
        using (GZipStream gz = new(ms, CompressionMode.Compress, true))
        {
            gz.Write(bytes, 0, bytes.Length);
            gz.Flush();
            gz.Close();
        }

        ms.Position = 0;
        return ms;
    }

    public byte[] PackToArray(byte[] bytes)
    {
        using var ms = Pack(bytes);
        // ToArray copies the whole buffer whatever the position is, and the MemoryStream is
        // disposed once copied.
        return ms.ToArray();
    }
}
