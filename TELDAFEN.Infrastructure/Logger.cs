using System;
using System.IO;
using System.Reflection;  // Assembly
using System.Diagnostics; // Debugger, Debug

namespace TELDAFEN.Infrastructure
{    
    /// <summary>
    /// Used to write log entries to log file.
    /// </summary>
    public class Logger
    {
        private LogFile m_logFile;

        /// <summary>
        /// Global log directory path for all loggers.
        /// </summary>
        public static String LogDirectory { get; set; }

        /// <summary>
        /// Global level for all loggers - if no value is set in ctor.
        /// </summary>
        public static LogLevel GlobalLevel { get; set; }      

        /// <summary>
        /// Static ctor. Sets default values for global log path and global log level.
        /// </summary>
        static Logger()
        {
            LogDirectory = String.Empty;
            GlobalLevel = LogLevel.WARNING;
        }

        /// <summary>
        /// Log levels the data is written by
        /// </summary>
        public enum LogLevel {ERROR, WARNING, INFO, TRACE};

        /// <summary>
        /// The log level for this Logger instance
        /// </summary>
        public LogLevel Level { set; get; } 

        /// <summary>
        /// Log file name path
        /// </summary>
        public String LogName { get; private set; }     

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="logName">Log name - If absolute path is entered, the log path is ignored</param>
        public Logger(String logName)
        {
            try
            {
                LogName = logName;
                Level = GlobalLevel;

                String fullName = BuildLogName(logName);
                m_logFile = new LogFile(fullName);
            }
            catch (Exception ex)
            {
                DebugLog.Log(ex);
            }            
        }

        /// <summary>
        /// Deletes the log
        /// </summary>
        public void Delete()
        {
            try
            {
                m_logFile.Delete();
            }
            catch (Exception ex)
            {
                DebugLog.Log(ex);
            }
        }

        /// <summary>
        /// Write a message to the log
        /// </summary>
        /// <param name="msg">The log entry to write</param>
        /// <param name="level">Log entry level</param>
        public void Write(String msg, LogLevel level)
        {
            try
            {
                if (level > Level)
                    return;                
                
                String formatMsg = FormatMessage(msg, level);
                m_logFile.WriteMessage(formatMsg);

                
            }
            catch (Exception ex)
            {
                DebugLog.Log(ex);
            }
        }       

        /// <summary>
        /// Builds the full log name from name/path/global settings/DEFAULT
        /// Adds the .log extension when the name has no extension
        /// </summary>
        /// <param name="logName">Log name to use</param>
        /// <returns>the full log name</returns>
        private String BuildLogName(String logName)
        {                        
            String path;

            // No extension --> *.log
            if (Path.HasExtension(logName))
                path = logName;
            else
                path = Path.ChangeExtension(logName, ".log");

            // The log name includes also the path --> Override all
            if (Path.IsPathRooted(path))
                return path;

            // Take path from global setting if any
            if (!String.IsNullOrEmpty(LogDirectory))
                return Path.Combine(LogDirectory, path);

            // The path wasn't specified. Take the executed .exe current directory 
            return Path.Combine(GetCurrentDirectory(), path);                       
        }

        /// <summary>
        /// Return the current directory
        /// </summary>
        /// <returns>current directory</returns>
        private String GetCurrentDirectory()
        {
            Assembly asm = Assembly.GetEntryAssembly();

            if (asm == null)
            {
                asm = Assembly.GetExecutingAssembly();
            }

            // First try to query exe-assembly, else current assembly          
            return Path.GetDirectoryName(asm.Location); // NOT CurDir
        }

        /// <summary>
        /// Formats the entry message to write to log
        /// </summary>
        /// <param name="msg">Entery to write</param>
        /// <param name="level">Entry log level</param>
        /// <returns>The formatted message</returns>
        private String FormatMessage(String msg, LogLevel level)
        {
            return String.Format("{0} {1} {2}", DateTime.Now, level.ToString(), msg);          
        }
    }
}
