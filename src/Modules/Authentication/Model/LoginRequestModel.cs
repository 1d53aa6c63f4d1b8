/*
 * Login request body; Type defaults to "basic" unless set otherwise.
 */
namespace Lorvotia.Client.DesktopSync.Core.Modules.Authentication.Model
{
    public class LoginRequestModel
    {
        public string Type { get; set; } = "basic";

        public CredentialModel Credential { get; set; }
    }
}
