/*
 * File version states; Unknown is the zero default.
 */
namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public enum FileVersionState
    {
        Unknown = 0,
        Ready,
        Deleted
    }
}
