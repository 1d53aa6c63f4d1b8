using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvotia.Client.DesktopSync.Core
{
    /// <summary>
    /// Cancels itself once a line reading "close", in any letter case, arrives on the given stream,
    /// or the stream ends.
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
                // ReadLine returns null at end of stream; input that ends without "close" cancels
                // the source as well, since no "close" can follow.
                while (text != null && !text.Equals("close", StringComparison.OrdinalIgnoreCase))
                {
                    text = sr.ReadLine();
                }
            }
            this.Cancel();
        }
    }
}
