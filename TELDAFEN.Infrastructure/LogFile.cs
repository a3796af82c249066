using System;
using System.IO;

namespace TELDAFEN.Infrastructure
{
    /// <summary>
    /// Log support functioanlity- handles the log file.
    /// </summary>
    class LogFile
    {
        private String m_logFile;       // Log file path name
        
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="logFile">Log file name</param>
        public LogFile(String logFile)
        {
            m_logFile = logFile;            
        }

        /// <summary>
        /// Deletes the log
        /// </summary>
        public void Delete()
        {
            if (!File.Exists(m_logFile))
                return;

            File.Delete(m_logFile);
        }

        /// <summary>
        /// Writes the message to the log 
        /// </summary>
        /// <param name="msg">Message to write</param>
        public void WriteMessage(String msg)
        {
            // will also open it if the file doesn't exist            
            using (FileStream logFileStream = new FileStream(m_logFile, FileMode.Append, FileAccess.Write))
            {
            StreamWriter wr = new StreamWriter(logFileStream);
            wr.WriteLine(msg);
            wr.Close();
            }
            
        }
    }
}
