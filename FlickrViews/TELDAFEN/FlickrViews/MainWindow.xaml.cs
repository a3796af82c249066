/*
 * On load, signs in to Flickr and puts the user info in the title. Update then runs the wrapper's
 * photo processor and adds each reported photo that should change group to the image list.
 * Progress and finish callbacks are marshalled to the UI thread. m_processor marks a run in
 * progress: it is set when a run starts and cleared, with its handlers detached, on finish or
 * cancel.
 */
namespace TELDAFEN.FlickrViews
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Windows;
    

    using TELDAFEN.FlickrManager;
    using TELDAFEN.FlickrManager.DataTypes;
    using TELDAFEN.Infrastructure;

   

    

    public partial class MainWindow : Window
    {
        private Logger m_logger;
        private FlickrConnection m_flickrConnection;
        private PhotoProcessor m_processor;
        private ViewsManager m_viewsManager;


        public MainWindow()
        {
            InitLogger();
            this.InitializeComponent();
            // The image list writes to this logger, which is why InitLogger runs before anything
            // else in the constructor.
            this.ctlImagesView.Log = m_logger;            
            this.ctlStatus.CancelClick += new RoutedEventHandler(ctlStatus_CancelClick);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            m_viewsManager = new ViewsManager();            
            Authorize();            
        }

        private void InitLogger()
        {
            try
            {
                // If reading the level or building the name from the assembly location throws, a
                // logger with a fixed name is used instead.
                Logger.GlobalLevel = ConfigSettings.LogLevel;
                string logName = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
                m_logger = new Logger(logName);
            }
            catch
            {
                m_logger = new Logger("FlickrView");
            }

        }

        private void processor_ProcessFinish()
        {
            // Closes on the UI thread, where the cancel path also clears m_processor
            this.Dispatcher.Invoke(() =>
            {
                ResetStatus();
                if (m_processor != null)
                    ClosePhotoProcessor();
            });
        }

        private void processor_PhotoProcess(PhotoItem dataItem, int current, int total)
        {
            if(this.Dispatcher.CheckAccess())
            {
                // Multiplying before dividing keeps integer precision: current 3 and total 8 give
                // 300 / 8 = 37, whereas 3 / 8 would give 0.
                this.ctlStatus.Value = current * 100 / total;
                this.ctlStatus.ValueLabel = String.Format("{0} of {1}", current, total);
                // IsNeedToMove also records the target group and leaving-soon flag on the photo,
                // so it runs for every reported photo, not only those added.
                if (m_viewsManager.IsNeedToMove(dataItem))
                {
                    this.ctlImagesView.Add(dataItem);
                }
            }
            else
            {
                // Re-enters this method on the UI thread, where CheckAccess then passes.
                this.Dispatcher.Invoke(() => { processor_PhotoProcess(dataItem, current, total); });
            }
        }

        private void Authorize()
        {
            m_flickrConnection = new FlickrConnection(m_logger, this);
            m_flickrConnection.Start();            

            // When the wait dialog was needed, Start returns only after it closes, so this check
            // sees the result of the callback too.
            if (m_flickrConnection.IsAuthorized)
            {
                this.Title = m_flickrConnection.Flickr.GetUserInfo();                
            }
        }

        private void ClosePhotoProcessor()
        {
            // Removing with a new delegate instance works because delegates compare equal by
            // target and method.
            m_processor.PhotoProcess -= new PhotoProcessor.PhotoProcessDelegate(processor_PhotoProcess);
            m_processor.ProcessFinish -= new PhotoProcessor.ProcessFinishDelegate(processor_ProcessFinish);
            m_processor = null;
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Only one run at a time; clicks during a run are ignored.
            if (m_processor != null)
                return;

            m_processor = m_flickrConnection.Flickr.PhotoProcessor;

            m_processor.PhotoProcess += new PhotoProcessor.PhotoProcessDelegate(processor_PhotoProcess);
            m_processor.ProcessFinish += new PhotoProcessor.ProcessFinishDelegate(processor_ProcessFinish);
            this.ctlStatus.Value = 0;
            this.ctlStatus.Visibility = Visibility.Visible;
            m_processor.Start();
        }

        private void ctlStatus_CancelClick(object sender, RoutedEventArgs e)
        {
            ResetStatus();
            // Cancel needs an active run, because m_processor is null otherwise. Detaching right
            // afterwards stops later reports from reaching the window.
            m_processor.Cancel();
            ClosePhotoProcessor();
        }

        private void ResetStatus()
        {
            if (this.Dispatcher.CheckAccess())
            {
                this.ctlStatus.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.Dispatcher.Invoke(() => { ctlStatus.Visibility = Visibility.Collapsed; });
            }
        }
    }

}
