/*
 * Factory interface whose single method returns a remote drive context.
 */
namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File
{
    public interface IRemoteDriveContextFactory
    {
        IRemoteDriveContext Create();
    }
}
