/*
 * Disposable source exposing a cancellation token; its factory creates one per file full name.
 */
using System;
using System.Threading;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem
{
    public interface IFileChangedCancellationTokenSource : IDisposable
    {
        CancellationToken Token { get; }
    }
}
