/*
 * Starts one sync run. Run writes the startup options into the sync, API, drive and authentication
 * settings that other modules read, then creates the remote drive and file system contexts.
 * Downloads and uploads start in the background, and Sync blocks until it ends or a "close" on
 * standard input cancels the shared token. Any exception after cancellation counts as a normal
 * end.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.Authentication;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync;
using Lorvotia.Client.DesktopSync.Core.Modules.Transfer;

namespace Lorvotia.Client.DesktopSync.Core.Modules.EntryPoint
{
    /// <summary>
    /// Hands the start options on to the modules that read them, then syncs until "close" is read
    /// on standard input.
    /// </summary>
    public class EntryPointModule : IEntryPointModule
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IOptions<StartupOptions> _startupOptions;
        private readonly IOptions<SyncOptions> _syncOptions;
        private readonly IOptions<ApiOptions> _apiOptions;
        private readonly IOptions<DriveOptions> _driveOptions;
        private readonly ITokenAuthenticationModule _tokenAuthenticationModule;
        private readonly ITransferModule _transferModule;
        private readonly IRemoteDriveContextFactory _remoteDriveContextFactory;
        private readonly IFileSystemContextFactory _fileSystemContextFactory;
        private readonly ISyncModule _syncModule;

        public EntryPointModule(IOptions<StartupOptions> startupOptions, IOptions<SyncOptions> syncOptions,
            IOptions<ApiOptions> apiOptions, IOptions<DriveOptions> driveOptions,
            ITokenAuthenticationModule tokenAuthenticationModule, ITransferModule transferModule,
            IRemoteDriveContextFactory remoteDriveContextFactory, IFileSystemContextFactory fileSystemContextFactory,
            ISyncModule syncModule)
        {
            _startupOptions = startupOptions;
            _syncOptions = syncOptions;
            _apiOptions = apiOptions;
            _driveOptions = driveOptions;
            _tokenAuthenticationModule = tokenAuthenticationModule;
            _transferModule = transferModule;
            _remoteDriveContextFactory = remoteDriveContextFactory;
            _fileSystemContextFactory = fileSystemContextFactory;
            _syncModule = syncModule;
        }

        /// <summary>
        /// Returns 0 when "close" ended the run and 1 when the run failed.
        /// </summary>
        public int Run(string[] args)
        {
            var startupOptions = _startupOptions.Value;
            // For example, a relative "sync\" becomes the full path of that folder with its
            // trailing separator removed.
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(startupOptions.Directory));
            // Written into the shared option objects, so these settings must be set before the
            // contexts below are created.
            _syncOptions.Value.RootFolder = root;
            // Throws if no drive id was given at startup.
            _syncOptions.Value.DriveId = startupOptions.DriveId.Value;
            _apiOptions.Value.UserAgent = startupOptions.UserAgent;
            _tokenAuthenticationModule.UpdateRefreshToken(startupOptions.Token);
            _logger.Info($"Start {startupOptions.Name}: {_syncOptions.Value}");

            try
            {
                // Drive format details become available to other modules only when the drive can
                // be read.
                _driveOptions.Value.Update(new DriveInfo(root));
            }
            catch (Exception e)
            {
                // Other formats keep the normalization forms unset, as NTFS does.
                _logger.Info(e.Message);
            }
            // Set after the drive options are filled in, so the global configuration sees them.
            GlobalConfiguration.Instance = new GlobalConfiguration(_driveOptions.Value);

            // Disposed in reverse order: the file system context, then the remote context, which
            // drops its snapshot and socket, then the input token source.
            using (var cancellationTokenSource = new InputCancellationTokenSource(Console.OpenStandardInput()))
            using (var remoteDriveContext = _remoteDriveContextFactory.Create())
            using (var fileSystemContext = _fileSystemContextFactory.Create())
            {
                var token = cancellationTokenSource.Token;
                // Both transfer loops share the token and are not awaited; they stop when "close"
                // is read.
                Task.Run(() => _transferModule.StartDownloads(token));
                Task.Run(() => _transferModule.StartUploads(token));
                try
                {
                    // Wait blocks until Sync ends; errors arrive wrapped in an AggregateException.
                    // A Sync that ends by itself also returns 0.
                    _syncModule.Sync(remoteDriveContext, fileSystemContext, TimeSpan.FromSeconds(startupOptions.Frequency.Value), token).Wait();
                    return 0;
                }
                catch (Exception e) when (token.IsCancellationRequested)
                {
                    _logger.Debug(e.Message);
                    return 0;
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                    return 1;
                }
            }
        }
    }
}
