using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvotia.Client.DesktopSync.Core
{
    /// <summary>
    /// Cancels itself once a line reading "close", in any letter case, arrives on the given stream.
    /// </summary>
    public class InputCancellationTokenSource : CancellationTokenSource
    {
        public InputCancellationTokenSource(Stream inputStream)
        {
            // Reading runs in the background so the constructor returns at once; the task is not
            // observed.
            Task.Run(() => ReadClose(inputStream));
        }

        public void ReadClose(Stream inputStream)
        {
            // Disposing the reader also closes the input stream passed in.
            using (StreamReader sr = new StreamReader(inputStream))
            {
                string text = "";
                while (!text.Equals("close", StringComparison.OrdinalIgnoreCase))
                {
                    // ReadLine returns null at end of stream, and Equals on null then throws, so
                    // the source is never cancelled if input ends without "close".
                    text = sr.ReadLine();
                }
            }
            this.Cancel();
        }
    }
}
