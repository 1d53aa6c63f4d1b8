/*
 * Checks how FileApiModule treats a failed request. FailingApi throws a RequestFailedException
 * carrying a chosen status from every Get. The tests expect both browse calls to return null for
 * NotFound and to let any other status surface as the exception.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Lorvotia.Client.DesktopSync.Core.Exceptions;
using Lorvotia.Client.DesktopSync.Core.Modules.Api;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Xunit;

namespace Lorvotia.Client.DesktopSync.Core.Tests
{
    public class FileApiModuleTests
    {
        [Fact]
        public async Task Browse_NotFound_ReturnsNull()
        {
            // The test expects NotFound to come back as null from both calls rather than as an
            // exception.
            var api = new FileApiModule(new FailingApi(HttpStatusCode.NotFound));

            Assert.Null(await api.BrowseFile(Guid.NewGuid(), Guid.NewGuid()));
            Assert.Null(await api.BrowseFolder(Guid.NewGuid(), Guid.NewGuid()));
        }

        [Fact]
        public async Task Browse_OtherFailure_Throws()
        {
            var api = new FileApiModule(new FailingApi(HttpStatusCode.Unauthorized));

            await Assert.ThrowsAsync<RequestFailedException>(() => api.BrowseFile(Guid.NewGuid(), Guid.NewGuid()));
            await Assert.ThrowsAsync<RequestFailedException>(() => api.BrowseFolder(Guid.NewGuid(), Guid.NewGuid()));
        }

        class FailingApi : IApiModule
        {
            readonly HttpStatusCode _status;
            public FailingApi(HttpStatusCode status) => _status = status;

            /// <summary>
            /// Throws before any task is returned, so the failure reaches the caller at the call
            /// itself rather than through an awaited task.
            /// </summary>
            public Task<T> Get<T>(string url, CancellationToken c = default) => throw new RequestFailedException(_status, "failed");
            public Task Post(string url, object model, CancellationToken c = default) => throw new NotImplementedException();
            public Task<T> Post<T>(string url, object model, CancellationToken c = default) => throw new NotImplementedException();
            public Task<Uri> AppendQueryToken(Uri uri, CancellationToken c) => throw new NotImplementedException();
            public string GetUrl(string path, string scheme) => throw new NotImplementedException();
        }
    }
}
