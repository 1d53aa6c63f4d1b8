/*
 * Login reply with a status string and a result object.
 */
namespace Lorvotia.Client.DesktopSync.Core.Modules.Authentication.Model
{
    public class LoginResponseModel
    {
        public string Status {get;set;}

        public LoginResultModel Result {get;set;}
    }
}
