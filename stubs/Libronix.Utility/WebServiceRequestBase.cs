// Stand-in for part of the Libronix.Utility library, which no registry serves: only what the client calls.
using System;
using System.Net;

namespace Libronix.Utility.Net
{
    public abstract class WebServiceRequestBase
    {
        public Uri RequestUri { get; }

        /// <summary>
        /// Adds the headers to those sent with the request.
        /// </summary>
        public void WithAdditionalHeaders(WebHeaderCollection headers)
        {
            AdditionalHeaders.Add(headers);
        }

        protected WebServiceRequestBase(Uri requestUri)
        {
            RequestUri = requestUri;
        }

        protected WebHeaderCollection AdditionalHeaders { get; } = new WebHeaderCollection();
    }
}
