/*
 * Runs ApiModule against an HttpListener on a free loopback port. The listener answers every
 * request from a queue of status and X-Token pairs and records each Authorization header it
 * receives. CountingTokens hands out new1, new2 and so on, so the recorded headers show which
 * token each request carried. The tests check three things: a non-OK status becomes a
 * RequestFailedException, one 401 leads to exactly one retry with a freshly fetched token, and an
 * X-Token on an OK reply is sent with the next request.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Exceptions;
using Lorvotia.Client.DesktopSync.Core.Modules.Api;
using Lorvotia.Client.DesktopSync.Core.Modules.Authentication;
using Xunit;

namespace Lorvotia.Client.DesktopSync.Core.Tests
{
    public class ApiModuleTests : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly Queue<(HttpStatusCode Status, string Token)> _replies = new Queue<(HttpStatusCode, string)>();
        readonly List<string> _authorizations = new List<string>();
        readonly CountingTokens _tokens = new CountingTokens();
        readonly ApiModule _api;
        // A retry loop that never ends fails the test by timeout instead of hanging it.
        readonly CancellationToken _timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

        public ApiModuleTests()
        {
            // HttpListener needs a concrete port in its prefix, so a TcpListener on port 0 lets
            // the system pick a free one; the port is read and released before the HttpListener
            // binds it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(address);
            _listener.Start();
            // The serve loop runs unawaited for the whole test and returns once Dispose closes the
            // listener and GetContextAsync throws.
            _ = Serve();
            _api = new ApiModule(Options.Create(new ApiOptions { BaseAddress = new Uri(address), UserAgent = "t" }), _tokens);
        }

        public void Dispose() => _listener.Close();

        /// <summary>Answers with the queued replies in turn; the last one repeats.</summary>
        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                _authorizations.Add(context.Request.Headers["Authorization"]);
                // A reply is dequeued only while others follow it, so the last one stays and
                // answers every later request. A test must enqueue at least one reply before
                // calling, since Peek on an empty queue throws.
                var reply = _replies.Count > 1 ? _replies.Dequeue() : _replies.Peek();
                context.Response.StatusCode = (int)reply.Status;
                if (reply.Token != null)
                    context.Response.Headers["X-Token"] = reply.Token;
                var body = Encoding.UTF8.GetBytes("{}");
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        Task Call(bool typed) => typed ? _api.Get<object>("/x", _timeout) : _api.Post("/x", new { a = 1 }, _timeout);

        // Each test runs through both the typed and the untyped request method.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task NonOkStatus_ThrowsWithThatStatus(bool typed)
        {
            _replies.Enqueue((HttpStatusCode.InternalServerError, null));

            var e = await Assert.ThrowsAsync<RequestFailedException>(() => Call(typed));
            Assert.Equal(HttpStatusCode.InternalServerError, e.StatusCode);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task Unauthorized_RetriesOnceWithANewToken(bool typed)
        {
            _replies.Enqueue((HttpStatusCode.Unauthorized, null));
            _replies.Enqueue((HttpStatusCode.OK, "rotated"));

            await Call(typed);

            // The first request carries new1 and meets the 401, which is dequeued. The retry
            // fetches new2 and gets the OK that then repeats, so exactly two headers are recorded.
            Assert.Equal(new[] { "token new1", "token new2" }, _authorizations);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task SecondUnauthorized_IsRethrown(bool typed)
        {
            _replies.Enqueue((HttpStatusCode.Unauthorized, null));

            var e = await Assert.ThrowsAsync<RequestFailedException>(() => Call(typed));
            Assert.Equal(HttpStatusCode.Unauthorized, e.StatusCode);
            // With only a 401 queued, both the first try and its retry are refused; a count of two
            // shows there was no third attempt.
            Assert.Equal(2, _authorizations.Count);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task TokenOfAnOkReply_IsSentWithTheNextRequest(bool typed)
        {
            _replies.Enqueue((HttpStatusCode.OK, "rotated1"));
            _replies.Enqueue((HttpStatusCode.OK, "rotated2"));

            await Call(typed);
            await Call(typed);

            // The first call fetches new1 and gets rotated1. The second call sends rotated1
            // without asking the token module, so Calls stays 1; rotated2 arrives but is never
            // sent.
            Assert.Equal(new[] { "token new1", "token rotated1" }, _authorizations);
            Assert.Equal(1, _tokens.Calls);
        }

        class CountingTokens : ITokenAuthenticationModule
        {
            public int Calls;
            /// <summary>
            /// The pre-increment makes the first token new1 and the second new2.
            /// </summary>
            public Task<string> GetNewRotationToken(CancellationToken cancellationToken) => Task.FromResult("new" + ++Calls);
            public void UpdateRefreshToken(string token) { }
        }
    }
}
