using System;
using System.Threading; // Timer

namespace TELDAFEN.Infrastructure
{
    /// <summary>
    /// Periodical awake scheduler 
    /// </summary>
    public class Scheduler : IDisposable
    {
        /// <summary>
        /// Awake timer that recieves the awakes
        /// </summary>
        private Timer m_awakeTimer;

        /// <summary>
        /// Logger
        /// </summary>
        private Logger m_logger;
             
        /// <summary>
        /// The duration between awake events
        /// </summary>
        private TimeSpan m_awakePeriod;

        /// <summary>
        /// Guards the awake timer between Dispose and the awake callback
        /// </summary>
        private readonly object m_timerLock = new object();

        /// <summary>
        /// Awake event to fire on awake time
        /// </summary>
        public event EventHandler AwakeTime;

        /// <summary>
        /// Ctor
        /// </summary>        
        /// <param name="logger">Logger reference</param>
        /// <param name="awakePeriod">Awake duration between awake events</param>
        public Scheduler(Logger logger, TimeSpan awakePeriod)
        {
            m_logger = logger;
            m_awakePeriod = awakePeriod;
            m_awakeTimer = new Timer(OnAwakeTime, null, awakePeriod, awakePeriod);
        }

        /// <summary>
        /// Dispose implementation
        /// </summary>
        public void Dispose()
        {
            lock (m_timerLock)
            {
                m_awakeTimer.Dispose();
                m_awakeTimer = null;
            }
        }

        /// <summary>
        /// On awake time event - raise the AwakeTime event.
        /// </summary>
        /// <param name="unused">Unused param</param>
        private void OnAwakeTime(object unused)
        {
            m_logger.Write("Awake", Logger.LogLevel.TRACE);

            // Fire event only if it has been subscribed. Otherwise don't reset timer.
            if (AwakeTime != null)
            {                                
                try
                {
                    // Compress schedule events. This must be the beginning of the function
                    m_awakeTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    AwakeTime(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    m_logger.Write("AwakeTime event thew ex:" + ex.Message, Logger.LogLevel.ERROR);
                }
                finally
                {
                    // Recover from failure or compress schedule event, unless disposed meanwhile
                    lock (m_timerLock)
                    {
                        if (m_awakeTimer != null)
                            m_awakeTimer.Change(m_awakePeriod, m_awakePeriod);
                    }
                }
            }
        }
    }
}
