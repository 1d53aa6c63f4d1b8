/*
 * Settings object with an API base address and a user agent string.
 */
using System;

namespace Lorvotia.Client.DesktopSync.Core.Configuration
{
    public class ApiOptions
    {
        public Uri BaseAddress { get; set; }
        public string UserAgent { get; set; }
    }
}
