/*
 * A ListView view whose look comes from theme resources keyed by this type, with ImageView for the
 * list and ImageViewItem for each item container.
 */
namespace TELDAFEN.FlickrViews.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    
    public class ImageView : ViewBase
    {
        protected override object DefaultStyleKey
        {
            get{return new ComponentResourceKey(GetType(), "ImageView");}
        }

        protected override object ItemContainerDefaultStyleKey
        {
            get { return new ComponentResourceKey(GetType(), "ImageViewItem"); }
        }
    }
}
