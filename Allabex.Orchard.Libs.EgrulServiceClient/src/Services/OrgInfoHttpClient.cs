/*
 * Sends one search code to the configured endpoint and returns the deserialized table response.
 * The constructor validates the options, so a blank URL or license key fails when the client is
 * created rather than on the first request. Each call posts a form with a single field,
 * "identifier", whose value is a JSON object holding the object code, the search code and the
 * license key.
 */
using Allabex.Orchard.Libs.EgrulServiceClient.Models;
using Allabex.Orchard.Modules.Mss.Options;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Allabex.Orchard.Libs.EgrulServiceClient.Services
{
    public interface IOrgInfoHttpClient
    {
        Task<OrgInfoResponse> FetchOrgInfoAsync(string InnOrOgrn);
    }

    internal class OrgInfoHttpClient : IOrgInfoHttpClient
    {
        private readonly HttpClient httpClient;
        private readonly EgrulServiceConfig egrulServiceConfig;

        public OrgInfoHttpClient(
            IOptions<EgrulServiceConfig> options,
            HttpClient httpClient)
        {
            this.httpClient = httpClient;
            this.egrulServiceConfig = options.Value;
            DoValidateConfig();
        }

        public async Task<OrgInfoResponse> FetchOrgInfoAsync(string InnOrOgrn)
        {
            // Validation checks only for blanks, so a malformed or relative URL throws
            // UriFormatException here, on every call.
            var url = new Uri(egrulServiceConfig.Url);
            var identifierRequestObject = new OrgInfoRequestIdentifier
            {
                objectcode = "DICTIONARY_CORR_EGRUL",
                searchcode = InnOrOgrn,
                licensekey = egrulServiceConfig.LicenseKey
            };
            // Property names are written as declared, in lowercase, e.g.
            // {"objectcode":"DICTIONARY_CORR_EGRUL","searchcode":"1234567890",...}.
            var identifierRequestString = JsonSerializer.Serialize(identifierRequestObject);

            var formData = new FormUrlEncodedContent(
                new[] { new KeyValuePair<string, string>("identifier", identifierRequestString) });

            var httpResponse = await httpClient.PostAsync(url, formData);
            if (httpResponse.IsSuccessStatusCode)
            {
                // Default serializer options match names case-sensitively, so the body must use
                // "Data" and "ErrorMsg"; ErrorMsg is not inspected here. A non-success status or a
                // null body falls through to the exception below.
                var response = await JsonSerializer.DeserializeAsync<OrgInfoResponse>(httpResponse.Content.ReadAsStream());
                if (response != null)
                {
                    return response;
                }
            }
            throw new HttpRequestException("Ошибка получения данных с сервиса ЕГРЮЛ");
        }

        private void DoValidateConfig()
        {
            if (string.IsNullOrWhiteSpace(egrulServiceConfig.LicenseKey)
                || string.IsNullOrWhiteSpace(egrulServiceConfig.Url))
            {
                throw new OptionsValidationException(
                    optionsName: "EgrulServiceConfig",
                    optionsType: typeof(EgrulServiceConfig),
                    failureMessages: new string[] { "Настройки для EgrulServiceConfig не заданы" });
            }
        }

    }
}
