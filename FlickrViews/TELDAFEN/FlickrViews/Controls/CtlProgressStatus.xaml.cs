/*
 * Wraps a progress bar, a status label and a title label behind plain properties. Its cancel
 * button's click is re-raised as CancelClick so the hosting window can stop the work being
 * tracked.
 */
namespace TELDAFEN.FlickrViews.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class  CtlProgressStatus : UserControl
    {
        public CtlProgressStatus()
        {
            InitializeComponent();
        }

        public double Value
        {
            get { return this.progressProcessing.Value; }
            set { this.progressProcessing.Value = value; }
        }

        public string ValueLabel
        {
            get { return this.lblProcessStatus.Content.ToString(); }
            set { this.lblProcessStatus.Content = value; }
        }

        public string Title
        {
            get { return this.lblTitle.Content.ToString(); }
            set { this.lblTitle.Content = value; }
        }
        
        public event RoutedEventHandler CancelClick;
        

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if(null != CancelClick)
            {
                // The sender passed on is the cancel button, not this control.
                CancelClick(sender, e);
            }
        }

       
    }
}
