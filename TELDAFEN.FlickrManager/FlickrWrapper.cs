/*
 * Authorizes the Flickr client and exposes a photo processor bound to the authorized user. Init
 * first checks a stored token. If that fails and AuthorizationFinished is set, Init returns the
 * URL the user must visit and polls on a pool thread until a token arrives or CancelAuthorize is
 * called. Operator and PhotoProcessor are created lazily from m_auth, so they must not be read
 * before authorization succeeds.
 */
using System;
using FlickrNet;
using System.Threading;
using TELDAFEN.FlickrManager.DataTypes;
using TELDAFEN.Infrastructure;

namespace TELDAFEN.FlickrManager
{
    public class FlickrWrapper
    {
        public delegate void AuthorizationFinishedDelegate(string tokenToStore);

        /// <summary>
        /// Invoked on the polling thread with the new token; Init starts the browser flow only when
        /// this is set.
        /// </summary>
        public AuthorizationFinishedDelegate AuthorizationFinished;

        public FlickrWrapper(Logger logger, bool isCacheDisabled)
        {
            m_logger = logger;
            // CacheDisabled is a static FlickrNet setting, so it applies to every Flickr instance
            // in the process.
            Flickr.CacheDisabled = isCacheDisabled;
            m_flickr = new Flickr(APIDetails.API_KEY, APIDetails.SHARED_SECRET);
        }

        public string GetUserInfo()
        {
            // Requires m_auth, which only a successful token check or authorization sets;
            // otherwise this throws.
            return string.Format("{0} ({1})", m_auth.User.UserName, m_auth.User.UserId);
        }

        public PhotoProcessor PhotoProcessor
        {
            get
            {
                if (m_photoProcessor == null)
                {
                    m_photoProcessor = new PhotoProcessor(Operator,m_logger);
                }
                return m_photoProcessor;
            }
        }

        public bool Init(string token, out string authUrl)
        {
            authUrl = "";
            bool isTokenOK = CheckToken(token);
            if (isTokenOK) return true;
            if (AuthorizationFinished == null) return false;

            // The event is created before the poller is queued, so CancelAuthorize can signal it
            // as soon as Init returns.
            m_cancelAuthorizeEvent = new AutoResetEvent(false);
            string frob = m_flickr.AuthGetFrob();
            authUrl = m_flickr.AuthCalcUrl(frob, AuthLevel.Read);
            ThreadPool.QueueUserWorkItem(WaitAuthorize, frob);
            return false;
        }

        public void CancelAuthorize()
        {
            if (m_cancelAuthorizeEvent != null)
            {
                m_cancelAuthorizeEvent.Set();
            }
        }

        private void WaitAuthorize(object frob)
        {
            try
            {
                while (true)
                {
                    // Waiting on the cancel event doubles as the half-second pause between token
                    // requests, and a Set ends polling without waiting out the pause.
                    if (m_cancelAuthorizeEvent.WaitOne(500))
                        return;
                    // GetToken keeps failing, and logging each failure, until the user grants
                    // access at authUrl.
                    if (GetToken(frob.ToString()))
                    {
                        AuthorizationFinished(this.m_auth.Token);
                        m_flickr.AuthToken = this.m_auth.Token;
                        return;
                    }
                }
            }
            finally
            {
                // The event is disposed and cleared whether polling ended by cancel or by success,
                // so a later CancelAuthorize does nothing.
                m_cancelAuthorizeEvent.Dispose();
                m_cancelAuthorizeEvent = null;
            }
        }

        private bool GetToken(string frob)
        {
            try
            {
                m_auth = m_flickr.AuthGetToken(frob);
                return true;
            }
            catch (Exception ex)
            {
                m_logger.Write("GetToken FAILED:" + ex.Message, Logger.LogLevel.ERROR);
                return false;
            }
        }

        private bool CheckToken(string token)
        {
            try
            {
                // ArgumentNullException and any FlickrApiException both yield false, which sends
                // Init into the browser flow.
                m_auth = m_flickr.AuthCheckToken(token);
                m_flickr.AuthToken = m_auth.Token;
                return true;
            }
            catch (ArgumentNullException)
            {
                return false;
            }
            catch (FlickrApiException ex)
            {
                //ex.Code=98(invalid token) or something else
                if (ex.Code == 98)
                {
                    return false;
                }
                else
                {
                    return false;
                }
            }
        }

        #region Private members

        private FlickrOperator Operator
        {
            get

            {
                if (m_flickrOperator == null)
                {
                    m_flickrOperator = new FlickrOperator(m_flickr, m_auth.User.UserId);
                }
                return m_flickrOperator;
            }
        }

        private Flickr m_flickr;
        private Auth m_auth;
        private AutoResetEvent m_cancelAuthorizeEvent;
        private PhotoProcessor m_photoProcessor;
        private Logger m_logger;
        private FlickrOperator m_flickrOperator;
        #endregion
    }
}
