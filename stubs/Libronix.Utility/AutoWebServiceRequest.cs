// Stand-in for part of the Libronix.Utility library, which no registry serves: only what the client calls.
using System;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Libronix.Utility.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Libronix.Utility.Json.Web
{
    /// <summary>
    /// A request whose response is filled by its status, as AutoWebServiceResponse describes.
    /// </summary>
    public sealed class AutoWebServiceRequest<TResponse> : WebServiceRequestBase
        where TResponse : AutoWebServiceResponse
    {
        public AutoWebServiceRequest(Uri requestUri)
            : base(requestUri)
        {
        }

        public AutoWebServiceRequest<TResponse> WithPostMethod() => WithMethod(HttpMethod.Post);

        public AutoWebServiceRequest<TResponse> WithDeleteMethod() => WithMethod(HttpMethod.Delete);

        public AutoWebServiceRequest<TResponse> WithPatchMethod() => WithMethod(HttpMethod.Patch);

        /// <summary>
        /// Sends the object as the JSON body, with camelCase names.
        /// </summary>
        public AutoWebServiceRequest<TResponse> WithJsonContent(object content)
        {
            m_jsonContent = JsonConvert.SerializeObject(content, s_jsonSettings);
            return this;
        }

        public TResponse GetResponse()
        {
            return GetResponseAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        public async Task<TResponse> GetResponseAsync(CancellationToken token)
        {
            using var message = new HttpRequestMessage(m_method, RequestUri);
            foreach (string name in AdditionalHeaders)
                message.Headers.TryAddWithoutValidation(name, AdditionalHeaders[name]);
            if (m_jsonContent != null)
                message.Content = new StringContent(m_jsonContent, Encoding.UTF8, "application/json");

            using var httpResponse = await s_httpClient.SendAsync(message, token).ConfigureAwait(false);
            string body = await httpResponse.Content.ReadAsStringAsync(token).ConfigureAwait(false);

            // The response type is made by reflection: a type parameter of the caller's may have no new().
            var response = (TResponse) Activator.CreateInstance(typeof(TResponse));
            var status = httpResponse.StatusCode;
            var statusProperty = typeof(TResponse).GetProperty(status.ToString(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (statusProperty == null)
                throw new HttpRequestException($"{m_method} {RequestUri} answered {(int) status} {status}, which {typeof(TResponse).Name} does not expect.", null, status);
            statusProperty.SetValue(response, statusProperty.PropertyType == typeof(bool) ? true : JsonConvert.DeserializeObject(body, statusProperty.PropertyType, s_jsonSettings));

            var locationProperty = typeof(TResponse).GetProperty("Location");
            if (locationProperty?.PropertyType == typeof(string))
                locationProperty.SetValue(response, httpResponse.Headers.Location?.OriginalString);
            return response;
        }

        private AutoWebServiceRequest<TResponse> WithMethod(HttpMethod method)
        {
            m_method = method;
            return this;
        }

        private static readonly HttpClient s_httpClient = new HttpClient();
        private static readonly JsonSerializerSettings s_jsonSettings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };

        private HttpMethod m_method = HttpMethod.Get;
        private string m_jsonContent;
    }
}
