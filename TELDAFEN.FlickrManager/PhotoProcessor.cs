/*
 * Walks a user's public photos page by page on a pool thread. For each photo it raises
 * PhotoProcess with the photo's groups, a running count and the total. When the run ends, whether
 * completed, cancelled or failed, it raises ProcessFinish once. Cancel sets an event that is
 * checked before each photo and after each page. Page-fetch and loop errors go to the log and the
 * Error event; errors while building an item or inside a handler are only logged. All events fire
 * on the worker thread.
 */
using System;
using FlickrNet;
using TELDAFEN.FlickrManager.DataTypes;
using System.Threading;
using TELDAFEN.Infrastructure;

namespace TELDAFEN.FlickrManager
{
    public class PhotoProcessor
    {
        public delegate void ErrorDelegate(string error);
        public delegate void PhotoProcessDelegate(PhotoItem item, int current, int total);
        public delegate void ProcessFinishDelegate();

        public event ErrorDelegate Error;
        public event PhotoProcessDelegate PhotoProcess;
        public event ProcessFinishDelegate ProcessFinish;

        internal PhotoProcessor(FlickrOperator flickr, Logger logger)
        {
            m_flickrOperator = flickr;
            m_logger = logger;
        }

        public void Start()
        {
            // A run already in progress makes this a no-op; otherwise paging restarts at 1 and any
            // earlier cancel is cleared.
            if (m_isInProgress) return;
            m_isInProgress = true;
            m_page = 1;
            m_cancelEvent.Reset();
            ThreadPool.QueueUserWorkItem(GetPhotosThread);
        }

        public void Cancel()
        {
            if (!m_isInProgress) return;
            m_cancelEvent.Set();
        }

        private void GetPhotosThread(object unused)
        {
            m_isInProgress = true;
            m_currentPhotoNum = 0;
            try
            {
                // The do-while fetches page 1 before m_pages is known, and each fetch updates
                // m_pages; with 45 photos at 20 per page, pages 1, 2 and 3 are processed.
                do
                {
                    ProcessNextCollection();
                    if (IsCancelled())
                        return;
                    m_page++;
                } while (m_page <= m_pages);
            }
            catch (Exception ex)
            {
                HandleError("GetPhotosThtread", ex);
            }
            finally
            {
                m_isInProgress = false;
                FireProcessFinish();
            }
        }

        private void ProcessNextCollection()
        {
            PhotoCollection photos = GetCollectionPage();
            // A failed fetch has already been reported, so the page is skipped and the loop moves
            // to the next one.
            if (photos == null) return;
            foreach (Photo photo in photos)
            {
                if (IsCancelled()) return;
                FirePhotoProcess(photo);
            }
        }

        private PhotoCollection GetCollectionPage()
        {
            try
            {
                PhotoCollection photos= m_flickrOperator.GetCollectionPage(m_page, PER_PAGE);
                m_pages = photos.Pages;
                m_totalPhotos = photos.Total;
                return photos;
            }
            catch (Exception ex)
            {
                HandleError("GetCollectionPage", ex);
                return null;
            }
        }

        private void FireProcessFinish()
        {
            if (ProcessFinish != null)
            {
                try
                {
                    ProcessFinish();
                }
                catch (Exception ex)
                {
                    m_logger.Write("ProcessFinish subscriber threw: " + ex.Message, Logger.LogLevel.ERROR);
                }
            }
        }

        private void FirePhotoProcess(Photo photo)
        {
            // With no subscriber the photo is neither counted nor looked up.
            if (PhotoProcess != null)
            {
                try
                {
                    m_currentPhotoNum++;
                    PhotoItem itm = new PhotoItem(photo);
                    // Each photo costs one extra API call for its group contexts. If that call
                    // throws, the photo is logged and skipped but still counted.
                    itm.Groups = m_flickrOperator.GetGroups(photo.PhotoId);
                    PhotoProcess(itm, m_currentPhotoNum, m_totalPhotos);
                }
                catch (Exception ex)
                {
                    m_logger.Write("PhotoProcess subscriber threw: " + ex.Message, Logger.LogLevel.ERROR);
                }
            }
        }

        private void HandleError(string msg, Exception ex)
        {
            try
            {
                // The page number locates the failure, e.g. "Error in GetCollectionPage. Current
                // page:3 Exception:...".
                string error = string.Format("Error in {0}. Current page:{1} Exception:{2}", msg, m_page, ex.Message);
                m_logger.Write(error, Logger.LogLevel.ERROR);

                if (Error != null)
                {
                    Error(error);
                }
            }
            catch (Exception ex2)
            {
                m_logger.Write("HandleError failed: " + ex2.Message, Logger.LogLevel.ERROR);
            }
        }

        private bool IsCancelled()
        {
            // A zero timeout polls without blocking; the manual-reset event stays set until the
            // next Start, so every later check also sees the cancel.
            if (m_cancelEvent.WaitOne(0))
            {
                m_logger.Write("Photo processing was cancelled", Logger.LogLevel.INFO);
                return true;
            }
            return false;
        }

        #region Private members

        private const int PER_PAGE = 20;
        private FlickrOperator m_flickrOperator;
        private  int m_page; //current page in the list of photos
        private  int m_pages; //total number of pages in the collection
        private int m_totalPhotos;
        private  bool m_isInProgress;
        private int m_currentPhotoNum;
        private Logger m_logger;
        private ManualResetEvent m_cancelEvent = new ManualResetEvent(false);
        #endregion
    }
}
