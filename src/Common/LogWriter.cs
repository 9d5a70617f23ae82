/*
 * Appends prefixed lines to a .txt file in a Logs folder under a base path; the constructor
 * creates the folder and an empty file, and each write goes through TextFileWriter, which opens
 * the file anew for every line.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace braneTra.DirectPrinting.Common
{
    public class LogWriter
    {
        private readonly string _path;
        private DateTime dateTimeStart;
        private string fileName;
        private string _processName;

        TextFileWriter fileWriter = new TextFileWriter();

        public LogWriter(string path, string logFileName, string processName = "")
        {
            dateTimeStart = DateTime.Now;
            _path = path + "Logs\\";
            //Directory Preparation
            PrepareDirectory(_path);
            fileName = _path + logFileName + ".txt";
            // File Preparation
            PrepareFile(fileName);

            _processName = processName;
        }

        public async Task WriteAsync(string log)
        {
            // With an empty process name the bracketed tag is left out; every line starts with the
            // local time in the form yyyyMMdd HH:mm:ss.fff.
            if (_processName != "")
                log = DateTime.Now.ToString("yyyyMMdd HH:mm:ss.fff") + " [" + _processName + "] " + log;
            else
                log = DateTime.Now.ToString("yyyyMMdd HH:mm:ss.fff") + " " + log; 
                    
            await fileWriter.WriteAsync(fileName, log).ConfigureAwait(false);
        }

        public async Task WriteAsyncWithoutTimeStamp(string log)
        {
            // Only the process tag is added; with an empty process name the text is written
            // unchanged.
            if (_processName != "")
                log =  "[" + _processName + "] " + log;

            await fileWriter.WriteAsync(fileName, log).ConfigureAwait(false);
        }

        private void PrepareDirectory(string Path)
        {
            if (!Directory.Exists(Path))
            {
                Directory.CreateDirectory(Path);
            }
        }

        private void PrepareFile(string FilePath)
        {
            var file = new FileInfo(FilePath);
            if (!file.Exists)
            {
                // The stream is created and disposed at once only to leave an empty file; an
                // existing file is left untouched so earlier lines are kept.
                using (File.Create(FilePath, 64, FileOptions.Asynchronous))
                {
                }
            }
        }
    }
}
