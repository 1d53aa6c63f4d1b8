/*
 * Credential carried by a login request, holding a single refresh value.
 */
namespace Lorvotia.Client.DesktopSync.Core.Modules.Authentication.Model
{
    public class CredentialModel
    {
        public string Refresh { get; set; }
    }
}
