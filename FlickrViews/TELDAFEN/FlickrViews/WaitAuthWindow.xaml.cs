/*
 * Modal dialog shown while the user authorizes in a browser. Half a second after it loads, it
 * opens the authorization URL. It closes with DialogResult true when Finished is called, or false
 * on Cancel; the caller reads that result from ShowDialog.
 */
namespace TELDAFEN.FlickrViews
{
    using System.Diagnostics;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;



    public partial class WaitAuthWindow : Window
    {
        private string m_url;
        private Timer m_openUrlTimer;

        public WaitAuthWindow(string url)
        {
            m_url = url;
            InitializeComponent();
        }

        public void Finished()
        {
            DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Due after 500 ms with an infinite period, the timer fires once on a pool thread.
            // Keeping it in a field keeps it referenced until it fires.
            m_openUrlTimer = new Timer(_ => 
                {
                    Process.Start(m_url);
                },
                null, 500, Timeout.Infinite);
        }
    }
}
