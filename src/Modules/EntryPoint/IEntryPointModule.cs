namespace Lorvotia.Client.DesktopSync.Core.Modules.EntryPoint
{
    public interface IEntryPointModule
    {
        /// <summary>
        /// Prepare module for running instance of application.
        /// </summary>
        int Run(string[] args);
    }
}
