/*
 * Exception recording an HTTP status code and reason phrase; the reason phrase is also passed to
 * the base constructor, so Message returns it.
 */
using System;
using System.Net;

namespace Lorvotia.Client.DesktopSync.Core.Exceptions
{
    public class RequestFailedException : Exception
    {
        public HttpStatusCode StatusCode { get; set; }

        public string ReasonPhrase { get; private set; }

        public RequestFailedException(HttpStatusCode statusCode, string reasonPhrase) : base(reasonPhrase)
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
        }
    }
}
