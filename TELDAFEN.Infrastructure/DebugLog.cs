using System;
using System.Diagnostics;     // Debug, Debugger

namespace TELDAFEN.Infrastructure
{
    class DebugLog
    {
        private const String DBG_CATEGORY = "Logger";
        private const String MSG_ERROR = "Infra error:";
        private const int DBG_LEVEL = 0;

        /// <summary>
        /// Logs the exception details to the debug traces.
        /// used by the infrastructure module to trace internal ex.  
        /// </summary>
        /// <param name="ex">Ex to log</param>
        public static void Log(Exception ex)
        {
            try
            {
                WriteToLog(MSG_ERROR + ex.Message);
                while (ex.InnerException != null)
                {
                    WriteToLog(MSG_ERROR + "Inner ex:" + ex.InnerException.Message);
                    ex = ex.InnerException;
                }
            }
            catch
            {
                // do not throw exceptions from here
            }                        
        }

        /// <summary>
        /// Logs the message to the debugger traces (vs output window)
        /// </summary>
        /// <param name="msg">Message to log</param>
        private static void WriteToLog(String msg)
        {
            Debug.WriteLine(msg);
            Debugger.Log(DBG_LEVEL, DBG_CATEGORY, msg);     // Add msg to the debugger's message queue
        }
    }
}
