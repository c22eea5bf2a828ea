/*
 * Restarts the Windows service named "tiger service" by stopping it, waiting up to 30 seconds,
 * then starting it. Each step is logged to the folder given as the first argument, and a failure
 * is logged without ending the run.
 */
using System;
using System.ServiceProcess;
using CallaTro.Helpers;

namespace garriRixRestart
{
    class Program
    {
        static void Main(string[] args)
        {
            // With no argument this throws before anything is logged.
            string logPath = args[0];

            //Stop Service
            ServiceController sc = new ServiceController();
            sc.ServiceName = "tiger service";

            LogWriter.WriteToLog("Service Stopping", logPath);
            try
            {
                sc.Stop();
                // A timeout here throws, is caught below, and the start is still tried.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            catch (Exception e)
            {
                LogWriter.WriteToLog("Service failed to stop!", logPath);
                LogWriter.WriteErrorToLog(e, logPath);
                // do nothing                    
            }

            //Start
            LogWriter.WriteToLog("Service Starting", logPath);
            try
            {
                sc.Start();

            }
            catch (Exception e)
            {
                LogWriter.WriteToLog("Service failed to start!", logPath);
                LogWriter.WriteErrorToLog(e, logPath);
                // do nothing                    
            }

        }
    }
}
