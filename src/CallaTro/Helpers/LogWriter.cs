using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace CallaTro.Helpers
{
    partial class LogWriter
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

                // The first line creates the day's file. It tries up to 100 times, 10 ms apart
                // (about one second in all), waiting for another writer to release the file, and
                // true is returned even when nothing was written.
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
                // Ready means the file, created if missing, opens with exclusive access.
                using (var inputStream = System.IO.File.Open(sFilename, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None))
                {
                    return true;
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
            return now.ToString("MMM, dd yyyy - HH:mm:ss") + ":[servicestarter] " + message;           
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
