/*
 * HTTP API contract: get and post by URL, with or without a typed response, plus building a URL
 * from a path and scheme and asynchronously adding a token to a URI's query.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api
{
    public interface IApiModule
    {
        Task<TResponse> Get<TResponse>(string url, CancellationToken cancellationToken = default);

        Task Post(string url, object model, CancellationToken cancellationToken = default);

        Task<TResponse> Post<TResponse>(string url, object model, CancellationToken cancellationToken = default);

        Task<Uri> AppendQueryToken(Uri uri,
            CancellationToken cancellationToken);

        string GetUrl(string path, string scheme);
    }
}
