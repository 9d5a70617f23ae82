/*
 * Deletes .txt files created more than two days ago from the Logs folder under a base path.
 */
using System;
using System.IO;

namespace braneTra.DirectPrinting.Common
{
    public class LogMaintenance
    {
        private readonly string _path;

        public LogMaintenance(string path)
        {
            _path = path + "Logs\\";
        }

        public void Clean()
        {
            // One try spans the whole loop, so a failure on any file silently ends cleanup for the
            // remaining files.
            try
            {
                var now = DateTime.Now;

                if (Directory.Exists(_path))
                {
                    string[] filePaths = Directory.GetFiles(_path, "*.txt");

                    foreach (var filePath in filePaths)
                    {
                        var fi = new FileInfo(filePath);
                        var created = fi.CreationTime;
                        var age = now.Subtract(created);
                        // TimeSpan.Days counts whole days, so a file is removed only once it is at
                        // least three full days old by creation time.
                        if (age.Days > 2) fi.Delete();
                    }
                }
            } catch { }
        }
    }
}
