/*
 * Token contract: asynchronously request a new rotation token, and supply a new refresh token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Authentication
{
    public interface ITokenAuthenticationModule
    {
        Task<string> GetNewRotationToken(CancellationToken cancellationToken);

        void UpdateRefreshToken(string token);
    }
}
