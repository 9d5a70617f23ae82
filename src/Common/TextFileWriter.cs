/*
 * Appends one line per call to a text file, reopening it in append mode each time and retrying
 * while the open or write fails with one of two specific system error codes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace braneTra.DirectPrinting.Common
{
    public class TextFileWriter
    {
        static bool CheckFileException(Exception exception)
        {
            // Keeps the low 16 bits of the HRESULT for the exception and accepts only codes 32 and
            // 33; any other IOException is rethrown by the callers.
            int errorCode = Marshal.GetHRForException(exception) & ((1 << 16) - 1);
            return errorCode == 32 || errorCode == 33;
        }

        public async Task Write(string fileName, string log)
        {
            while (true)
            {
                try
                {
                    using (StreamWriter file = new StreamWriter(fileName, true))
                    {
                        await file.WriteLineAsync(log).ConfigureAwait(false);
                        break;
                    }
                }
                catch (IOException ex)
                {
                    // The retry loop has no delay or limit, so it keeps trying until the file can
                    // be written or a different error occurs.
                    if (CheckFileException(ex))
                        continue;
                    throw;
                }
            }
        }

        public async Task WriteAsync(string fileName, string log)
        {
            while (true)
            {
                try
                {
                    using (StreamWriter file = new StreamWriter(fileName, true))
                    {
                        await file.WriteLineAsync(log).ConfigureAwait(false);
                        break;
                    }
                }
                catch (IOException ex)
                {
                    if (CheckFileException(ex))
                        continue;
                    throw;
                }
            }
        }
    }
}
