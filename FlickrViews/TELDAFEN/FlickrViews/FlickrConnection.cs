/*
 * Runs Flickr sign-in for the main window. It builds the wrapper and tries the saved token; if
 * that fails, it shows a modal wait window for the authorization URL. The wrapper's
 * AuthorizationFinished callback closes that window through the parent's dispatcher and saves the
 * new token to config. Cancelling the wait window cancels authorization and closes the parent.
 * Errors are logged and shown in a message box, not rethrown.
 */
namespace TELDAFEN.FlickrViews
{
    using System;
    using System.Windows;
    using System.Windows.Threading;

    using TELDAFEN.FlickrManager;
    using TELDAFEN.Infrastructure;

    class FlickrConnection
    {
        public FlickrConnection(Logger logger, Window parentWindow)
        {
            m_logger = logger;
            m_flickrWrapper = new FlickrWrapper(logger, ConfigSettings.IsCacheDisabled);
            m_parentWindow = parentWindow;
        }

        /// <summary>
        /// Start resets this to false. It becomes true either when Init accepts the saved token or
        /// later in the completion callback.
        /// </summary>
        public bool IsAuthorized { get; private set; }

        public FlickrWrapper Flickr
        {
            get { return m_flickrWrapper; }
        }

        public void Start()
        {
            try
            {
                IsAuthorized = false;
                // Each Start call adds another handler, so calling Start twice would run the
                // completion callback twice.
                m_flickrWrapper.AuthorizationFinished += new FlickrWrapper.AuthorizationFinishedDelegate(flickr_AuthorizationFinished);
                string strUrl;
                if (m_flickrWrapper.Init(ConfigSettings.Token, out strUrl) == false)
                {
                    // A failed Init with no URL means there is nothing to authorize against, so
                    // Start returns with IsAuthorized still false.
                    if (String.IsNullOrEmpty(strUrl))
                        return;
                    ShowAuthorizationDialog(strUrl);
                }
                else
                {
                    IsAuthorized = true;
                }
            }
            catch (Exception ex)
            {
                HandleException("Fatal error during authorization ", ex, "Start");
            }

        }

        private void ShowAuthorizationDialog(string url)
        {
            try
            {
                m_wnd = new WaitAuthWindow(url);
                m_wnd.Owner = m_parentWindow;
                // Blocks until the window sets DialogResult. Finished gives true, while Cancel or
                // closing the window without a result gives false.
                bool? res = m_wnd.ShowDialog();
                if (res == false)
                {
                    m_flickrWrapper.CancelAuthorize();
                    m_parentWindow.Close();
                }
            }
            catch (Exception ex)
            {
                HandleException("Fatal error during authorization ", ex, "flickr_AuthorizationStarted");
            }
        }

        private void flickr_AuthorizationFinished(string token)
        {
            try
            {
                IsAuthorized = true;
                // Invoke blocks this thread until Finished has run on the UI thread; only after
                // that is m_wnd cleared.
                m_parentWindow.Dispatcher.Invoke(() =>
                {
                    m_wnd.Finished();
                });
                m_wnd = null;
                // Persisting the token lets the next Start succeed through Init without showing
                // the dialog.
                ConfigSettings.Token = token;
            }
            catch (Exception ex)
            {
                HandleException("Fatal error during authorization ", ex, "flickr_AuthorizationFinished");
            }
        }

        private void HandleException(string msg, Exception  ex, string methodName)
        {
            m_logger.Write(msg + " Method: " + methodName + " Exception: " + ex.Message, Logger.LogLevel.ERROR);
            MessageBox.Show(msg);
        }

        private Logger m_logger;
        private FlickrWrapper m_flickrWrapper;
        private WaitAuthWindow m_wnd;
        private Window m_parentWindow;
    }
}
