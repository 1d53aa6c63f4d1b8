/*
 * Sets up configuration, logging and dependency injection for the process. The constructor reads
 * JSON configuration and environment variables. ConfigureServices then loads the NLog
 * configuration and builds the provider from GetServiceCollection, so the constructor must run
 * first. The file system module is chosen at run time by probing which implementation can produce
 * a file id for this program's own assembly.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NLog;
using NLog.Common;
using NLog.Config;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Modules.Api;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.WebSocket;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer;
using Lorvotia.Client.DesktopSync.Core.Modules.Authentication;
using Lorvotia.Client.DesktopSync.Core.Modules.Aws;
using Lorvotia.Client.DesktopSync.Core.Modules.EntryPoint;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Watcher;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.ActionSource;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Lorvotia.Client.DesktopSync.Core.Modules.Transfer;

namespace Lorvotia.Client.DesktopSync.Core
{
    public class Startup
    {
        /// <summary>
        /// This is built once in the constructor. The StartupOptions delegate reads it later, when
        /// those options are first resolved.
        /// </summary>
        private IConfigurationRoot _configuration;

        public Startup()
        {
            // These global Newtonsoft defaults skip self-referencing loops rather than throwing,
            // so object graphs with back-references can still be serialized.
            Newtonsoft.Json.JsonConvert.DefaultSettings = () => new Newtonsoft.Json.JsonSerializerSettings {ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore};
            #region Configuration

            IConfigurationBuilder configurationBuilder = new ConfigurationBuilder();
            // The existence check is relative to the current directory. If ../config.json exists,
            // the base path becomes the parent directory and config.json is loaded from there.
            // Otherwise config/config.json is loaded under the current directory. Either file is
            // required, so a missing one makes Build throw.
            if (File.Exists("../config.json"))
            {
                configurationBuilder =
                    configurationBuilder.SetBasePath(Path.GetDirectoryName(Directory.GetCurrentDirectory()))
                        .AddJsonFile("config.json", false);
            }
            else
            {
                configurationBuilder = configurationBuilder.AddJsonFile("config/config.json", false);
            }
            // Environment variables with the abl_ prefix are added last, so they override JSON
            // values. The prefix is stripped, so abl_directory sets the key "directory".
            _configuration = configurationBuilder.AddEnvironmentVariables("abl_").Build();
            #endregion
        }

        public IServiceProvider ConfigureServices()
        {
            #region Logger

            // This path is relative to the current directory, whichever config.json branch the
            // constructor took.
            LogManager.Configuration = new XmlLoggingConfiguration("config/nlog.config");
            LogManager.GetCurrentClassLogger().Info("Logger configured");
            #endregion

            return GetServiceCollection().BuildServiceProvider();
        }

        public ServiceCollection GetServiceCollection()
        {
            ServiceCollection serviceCollection = new ServiceCollection();

            serviceCollection
                .AddOptions()
                .Configure<ApiOptions>(_configuration.GetSection("api"))
                .Configure<AuthenticationOptions>(_configuration.GetSection("authentication"))
                .Configure<SyncOptions>((options) =>
                {
                    //nothing todo
                })
                .Configure<DriveOptions>((options) =>
                {
                    //nothing todo
                })
                .Configure<StartupOptions>((options) =>
                {
                    // These are top-level keys. Missing keys give null. For DriveId and Frequency,
                    // a value that cannot be converted to Guid or int throws when the options are
                    // first resolved.
                    options.Directory =  _configuration.GetValue<string>("directory");
                    options.Name =  _configuration.GetValue<string>("name");
                    options.DriveId =  _configuration.GetValue<Guid?>("driveId");
                    options.Frequency =  _configuration.GetValue<int?>("frequency");
                    options.Token = _configuration.GetValue<string>("token");
                    options.UserAgent = _configuration.GetValue<string>("useragent");
                })
                .AddSingleton<IEntryPointModule, EntryPointModule>()
                .AddSingleton<ISyncModule, SyncModule>()
                .AddSingleton<IFileApiModule, FileApiModule>()
                .AddSingleton<IApiModule, ApiModule>()
                .AddSingleton<ITransferApiModule, TransferApiModule>()
                .AddSingleton<ITokenAuthenticationModule, TokenAuthenticationModule>()
                .AddSingleton<IS3Module, S3Module>()
                .AddSingleton<ISyncActionSourceFactory, SyncActionSourceFactory>()
                .AddSingleton<ISyncStateContextFactory, SyncStateContextFactory>()
                .AddSingleton<IPathSanitizerModule, PathSanitizerModule>()
                .AddSingleton<IFileChangedCancellationTokenSourceFactory, FileChangedCancellationTokenSourceFactory>()
                .AddSingleton<ISyncActionFactory, SyncActionFactory>()
                .AddSingleton<IRemoteDriveContextFactory, RemoteDriveContextFactory>()
                .AddSingleton<IFileApiWebSocketFactory, FileApiWebSocketFactory>()
                .AddSingleton<IFileSystemContextFactory, FileSystemContextFactory>()
                .AddSingleton<ITransferModule, TransferModule>()
                .AddSingleton<IUploadModule, UploadModule>()
                .AddSingleton<IDownloadModule, DownloadModule>()
                .AddSingleton<ILocalFileSystemWatcherFactory, LocalFileSystemWatcherFactory>();

            // IFileSystemModule is added separately because its implementation depends on the
            // platform probe below.
            AddFileSystemDependencies(serviceCollection);

            return serviceCollection;
        }

        /// <summary>
        /// The NTFS implementation is tried first, then the POSIX one. Each is asked for the file
        /// id of the executing assembly, and the first non-blank id decides the registration.
        /// Exceptions are logged at Info level and lead to the next attempt. If neither attempt
        /// succeeds, no IFileSystemModule is registered, and services that require it, such as
        /// DownloadModule, cannot be resolved.
        /// </summary>
        private void AddFileSystemDependencies(ServiceCollection serviceCollection)
        {
            Logger logger = LogManager.GetCurrentClassLogger();
            try
            {
                if (!string.IsNullOrWhiteSpace(new NtfsFileSystemModule(null).GetFileId(new FileInfo(Assembly.GetExecutingAssembly().Location))))
                {
                    serviceCollection.AddSingleton<IFileSystemModule, NtfsFileSystemModule>();
                    // Returning here keeps the POSIX probe from adding a second registration.
                    return;
                }
            }
            catch (Exception e)
            {
                logger.Info(e.Message);    
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(new PosixFileSystemModule(null).GetFileId(new FileInfo(Assembly.GetExecutingAssembly().Location))))
                {
                    serviceCollection.AddSingleton<IFileSystemModule, PosixFileSystemModule>();
                }
            }
            catch (Exception e)
            {
                logger.Info(e.Message);    
            }
        }
    }
}
