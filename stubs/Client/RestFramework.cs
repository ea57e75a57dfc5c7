// Replaces the client's Torritix.SupportAssist.Client.RestFramework: GET requests over HttpClient.
using Torritix.SupportAssist.Client.Utilities;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace Torritix.SupportAssist.Client.RestFramework
{
    /// <summary>
    /// Calls REST services.
    /// </summary>
    public interface IRestClient
    {
        /// <summary>
        /// Sends a GET with the headers and the query parameters; returns the body, with the status
        /// in the error message unless it is a success, or null with the exception in it.
        /// </summary>
        string GetResponseString(string url, Dictionary<string, string> headers, Dictionary<string, string> queryParameters,
            out string errorMessage, out HttpStatusCode statusCode);
    }

    /// <summary>
    /// Calls REST services over HttpClient.
    /// </summary>
    public class RestClient : IRestClient
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Sends a GET with the headers and the query parameters; returns the body, with the status
        /// in the error message unless it is a success, or null with the exception in it.
        /// </summary>
        public string GetResponseString(string url, Dictionary<string, string> headers, Dictionary<string, string> queryParameters,
            out string errorMessage, out HttpStatusCode statusCode)
        {
            errorMessage = null;
            statusCode = default;
            try
            {
                foreach (var parameter in queryParameters ?? new Dictionary<string, string>())
                {
                    url += (url.Contains('?') ? "&" : "?") + Uri.EscapeDataString(parameter.Key) + "="
                        + Uri.EscapeDataString(parameter.Value ?? string.Empty);
                }

                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                foreach (var header in headers ?? new Dictionary<string, string>())
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                using HttpResponseMessage response = _httpClient.SendAsync(request).GetAsyncResult();
                statusCode = response.StatusCode;
                if (!response.IsSuccessStatusCode)
                {
                    errorMessage = $"{(int)statusCode} {statusCode}";
                }
                return response.Content.ReadAsStringAsync().GetAsyncResult();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return null;
            }
        }
    }

    /// <summary>
    /// Registers the REST client.
    /// </summary>
    public static class RestClientServiceCollectionExtensions
    {
        /// <summary>
        /// Registers IRestClient.
        /// </summary>
        public static IServiceCollection AddRestClient(this IServiceCollection services)
        {
            return services.AddSingleton<IRestClient, RestClient>();
        }
    }
}
