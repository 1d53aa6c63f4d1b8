/*
 * Login result holding a user ID and a token string.
 */
using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Authentication.Model
{
    public class LoginResultModel
    {
        public Guid UserId {get;set;}

        public string Token {get;set;}
    }
}
