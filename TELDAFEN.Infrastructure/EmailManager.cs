/*
 * Sends one HTML mail through SMTP and reports the attempt and any failure to the given logger
 * instead of throwing. Send builds the MailMessage and hands it to SendMessage, which creates a
 * new SmtpClient for each call. The host and credentials from the four-argument constructor are
 * applied only when they are non-empty. With the one-argument constructor they stay null, so the
 * client keeps its own defaults, such as those from application configuration.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace TELDAFEN.Infrastructure
{
    /// <summary>
    /// Manages all email messages to be sent thru SMTP
    /// </summary>
    public class EmailManager
    {
        private Logger m_logger;

        private String m_smtpAddress;
        private String m_userName;
        private String m_password;

        /// <summary>
        /// Constructor.
        /// </summary>      
        /// <param name="logger">Global logger</param>
        public EmailManager(Logger logger)
        {
            m_logger = logger;
        }

        public EmailManager(String host, String user, String password, Logger logger)
        {
            m_logger = logger;
            m_smtpAddress = host;
            m_userName = user;
            m_password = password;
        }

        /// <summary>
        /// Sends the message to the recipients thru SMTP
        /// </summary>        
        /// <param name="from">Email sender</param>
        /// <param name="to">Email recipients</param>
        /// <param name="subject">Email subject</param>
        /// <param name="body">Email body</param>
        public void Send(String from, String to, String subject, String body)
        {
            // The full body goes to the trace log, so each message's contents are logged before
            // any attempt to send.
            m_logger.Write(String.Format("Send email. From:{0} to {1} subject {2} body {3}", from, to, subject, body), Logger.LogLevel.TRACE);
            try
            {                           
                using (MailMessage message = new MailMessage())
                {
                    message.From = new MailAddress(from);
                    message.To.Add(new MailAddress(to));
                    message.Subject = subject;
                    message.Body = body;
                    message.IsBodyHtml = true;                
                    message.Priority = MailPriority.Normal;

                    // SendMessage catches its own errors, so the catch below sees only failures in
                    // building the message, such as an address that MailAddress cannot parse.
                    SendMessage(message);
                }
            }
            catch (Exception ex)
            {
                m_logger.Write("Send failed: " + ex.Message, Logger.LogLevel.ERROR);
            }
        }

        private void SendMessage(MailMessage msg)
        {
            try
            {
                using (SmtpClient smtpClient = new SmtpClient())
                {
                    if (!String.IsNullOrEmpty(m_smtpAddress))
                    {
                        smtpClient.Host = m_smtpAddress;
                    }
                    if (!String.IsNullOrEmpty(m_userName))
                    {
                        // The password is used only when a user name is set; a user with a null
                        // password still turns off default credentials.
                        NetworkCredential cred = new NetworkCredential(m_userName, m_password);
                        smtpClient.UseDefaultCredentials = false;
                        smtpClient.Credentials = cred;
                    }

                    // A failed send is logged and not rethrown, so callers of Send cannot tell
                    // whether the mail went out.
                    smtpClient.Send(msg);
                }
            }
            catch (Exception ex)
            {
                m_logger.Write("SendMessage failed: " + ex.Message, Logger.LogLevel.ERROR);
            }
        }  
    }
}
