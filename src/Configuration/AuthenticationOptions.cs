/*
 * Settings object holding only the base address used for authentication.
 */
using System;

namespace Lorvotia.Client.DesktopSync.Core.Configuration
{
    public class AuthenticationOptions
    {
        public Uri BaseAddress { get; set; }
    }
}
