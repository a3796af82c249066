/*
 * Declares a class with private ID and minimum-views properties.
 */
namespace TELDAFEN.FlickrManager.DataTypes
{
    class ViewsGroup
    {
        public ViewsGroup()
        { 
        }

        private string ID { get; set; }
        private int MinViews { get; set; }
        
    }
}
