/*
 * Exception type carrying no message or data beyond its type.
 */
using System;

namespace Lorvotia.Client.DesktopSync.Core.Exceptions
{
    public class InvalidFileStateException : Exception
    {
        public InvalidFileStateException() { }
    }
}
