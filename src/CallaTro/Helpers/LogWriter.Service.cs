using System;
using System.Threading.Tasks;
using garriRix.Helpers;

namespace CallaTro.Helpers
{
    /// <summary>
    /// The service's overloads: they log into the folder that InitPaths set.
    /// </summary>
    partial class LogWriter
    {
        public static Task<bool> WriteToLog(string message)
        {
            return WriteToLog(message, Settings.logPath);
        }

        public static Task<bool> WriteErrorToLog(Exception e)
        {
            return WriteErrorToLog(e, Settings.logPath);
        }
    }
}
