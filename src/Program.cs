/*
 * Builds the service provider through Startup, resolves the entry point and runs it with the
 * command-line arguments. It logs the exit code it gets back and returns it as the process exit
 * code.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Modules.EntryPoint;

namespace Lorvotia.Client.DesktopSync.Core
{
    class Program
    {
        static int Main(string[] args)
        {
            Startup startup = new Startup();
            IServiceProvider serviceProvider = startup.ConfigureServices();
            IEntryPointModule entryPointModule = serviceProvider.GetService<IEntryPointModule>();
            int exitCode = entryPointModule.Run(args);
            LogManager.GetCurrentClassLogger().Info($"end with {exitCode}");
            return exitCode;
        }
    }
}
