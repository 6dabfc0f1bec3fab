// Stand-in for the SDK's HTTP types: a response, a received response, and the facade that stands
// for a failed request.
using System;
using System.Net.Http;

namespace HP.Jarvis.Http
{
    public interface IHttpResponseMessage
    {
        bool IsSuccessStatusCode { get; }
        HttpContent Content { get; }
    }

    /// <summary>
    /// A response that was received: its status and content are the message's own.
    /// </summary>
    public class HPHttpResponseMessage : IHttpResponseMessage
    {
        private readonly HttpResponseMessage _message;

        public HPHttpResponseMessage(HttpResponseMessage message)
        {
            _message = message;
        }

        public bool IsSuccessStatusCode => _message.IsSuccessStatusCode;
        public HttpContent Content => _message.Content;
    }

    /// <summary>
    /// A response for a request that failed with an exception: never a success, no content.
    /// </summary>
    public class HPHttpResponseMessageFacade : IHttpResponseMessage
    {
        public HPHttpResponseMessageFacade(Exception exception)
        {
        }

        public bool IsSuccessStatusCode => false;
        public HttpContent Content => null;
    }
}
