using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace CallaTro.Helpers
{
    class LogWriter
    {

        public static async Task<bool> WriteToLog(string message, string path)
        {
            try {             
                // The file name is the current date, so each day gets its own file; for example, 3
                // January 2024 gives "010324.ldat".
                string logPath = Path.Combine(path, DateTime.Now.ToString("MMddyy") + ".ldat");

                if (!Directory.Exists(Path.GetDirectoryName(logPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                }

                // Lines are appended only when the day's file already exists, and true is returned
                // even when nothing was written.
                if (File.Exists(logPath))
                {
                    // It tries up to 100 times, 10 ms apart (about one second in all), waiting for
                    // another writer to release the file.
                    for (var i = 0; i < 100; i++)
                    {
                        if (LogWriter.IsFileReady(logPath))
                        {
                            using (var writer = new StreamWriter(logPath, true))
                            {
                                writer.WriteLine(FormatLogMessage(message));
                            }                     
                            break;
                        }
                        else
                        {
                            await Task.Delay(10);
                        }
                    }
                }    
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, such as a bad path, is turned into false instead of an exception.
                return false;
            }
          
        }

        public static bool IsFileReady(string sFilename)
        {
            try
            {
                using (var inputStream = System.IO.File.Open(sFilename, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // Ready means the file opens with exclusive access and is not empty, so an
                    // empty file never counts as ready.
                    return inputStream.Length > 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string FormatLogMessage(string message)
        {
            DateTime now = DateTime.Now;
            // hh is the 12-hour clock with no AM/PM marker.
            return now.ToString("MMM, dd yyyy - hh:mm:ss") + ":[servicestarter] " + message;           
        }

        public static Task<bool> WriteErrorToLog(Exception e, string path)
        {

            string message = e.Message + " in " + e.TargetSite;

            try {
                return LogWriter.WriteToLog(message, path);
            }
            catch {
                return null;// do nothing

            }
        }
    }
}
