// Stand-in for part of the Libronix.Utility library, which no registry serves: only what the client calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using Libronix.Utility.Net;

namespace Libronix.Utility.Json.Web
{
    public abstract class JsonWebServiceClientBase
    {
        protected JsonWebServiceClientBase(Uri baseUri, JsonWebServiceClientSettings settings)
        {
            m_baseUri = baseUri;
        }

        /// <summary>
        /// Creates a GET request for relativeUri, resolved against the base URI (an absolute URI
        /// stays as it is). Each property of uriParameters whose name stands in braces in the path
        /// fills that place; every other property that is not null goes into the query.
        /// </summary>
        protected AutoWebServiceRequest<TResponse> CreateRequest<TResponse>(string relativeUri, object uriParameters = null)
            where TResponse : AutoWebServiceResponse
        {
            var query = new List<string>();
            foreach (var property in uriParameters?.GetType().GetProperties() ?? Array.Empty<System.Reflection.PropertyInfo>())
            {
                string value = FormatValue(property.GetValue(uriParameters));
                string placeholder = "{" + property.Name + "}";
                if (relativeUri.Contains(placeholder))
                    relativeUri = relativeUri.Replace(placeholder, Uri.EscapeDataString(value ?? ""));
                else if (value != null)
                    query.Add(Uri.EscapeDataString(property.Name) + "=" + Uri.EscapeDataString(value));
            }
            if (query.Count != 0)
                relativeUri += (relativeUri.Contains('?') ? "&" : "?") + string.Join("&", query);

            var request = new AutoWebServiceRequest<TResponse>(new Uri(m_baseUri, relativeUri));
            OnRequestCreated(request);
            return request;
        }

        protected virtual void OnRequestCreated(WebServiceRequestBase request)
        {
        }

        private static string FormatValue(object value)
        {
            return value switch
            {
                null => null,
                bool flag => flag ? "true" : "false",
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString(),
            };
        }

        private readonly Uri m_baseUri;
    }
}
