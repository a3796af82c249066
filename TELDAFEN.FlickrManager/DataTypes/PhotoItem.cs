/*
 * Wraps one FlickrNet photo as a display item. The constructor copies its ID, URLs, title and view
 * count. PhotoProcessor then attaches the photo's groups. Update records which group the photo
 * should be in or is leaving, and sets a tooltip and a color name for the view count. GetSmallLink
 * renders the item as an HTML link around its small image.
 */
using System;
using System.Linq;
using System.Net;
using FlickrNet;

namespace TELDAFEN.FlickrManager.DataTypes
{
    public class PhotoItem
    {
        public PhotoItem(Photo photo)
        {
            ID = photo.PhotoId;
            SquareURL = photo.SquareThumbnailUrl;
            URL = photo.WebUrl;
            SmallURL = photo.SmallUrl;
            Title = photo.Title;
            // Views stays 0 when the photo has no view count.
            if (photo.Views != null)
                Views = Convert.ToInt32(photo.Views);
        }

        public int Views { get; private set; }
        public string SquareURL { get; private set; }
        public string Title { get; private set; }
        public string ID { get; private set; }
        public string URL { get; private set; }
        public string SmallURL { get; private set; }
        public GroupData[] Groups { get; set; }
        public GroupData GroupShouldBelong { get; private set; }
        public bool IsLeavingGroupSoon { get; private set; }
        public string ToolTip { get; private set; }
        public string ViewsForeground { get; set; }

        public void Update(GroupData groupToBelong, bool isLeavingGroupSoon)
        {
            // A null group only clears the tooltip; GroupShouldBelong, IsLeavingGroupSoon and
            // ViewsForeground keep their earlier values.
            if (groupToBelong == null)
            {
                ToolTip = string.Empty;
                return;
            }

            GroupShouldBelong = groupToBelong;
            IsLeavingGroupSoon = isLeavingGroupSoon;
            if (isLeavingGroupSoon)
            {
                ToolTip = "Graduating from group:" + groupToBelong.Title;
                ViewsForeground = "Blue";
            }
            else
            {
                ToolTip = "should be in group " + groupToBelong.Title;
                ViewsForeground = "Red";
            }
        }

        public override string ToString()
        {
            return string.Format("ID:{0} Title:{1} URL:{2}", ID, Title, URL);
        }

        public string GetSmallLink()
        {
            // Each value is HTML-encoded so quotes or angle brackets in it stay inside their
            // attributes; the encoded title fills both title and alt.
            string item = "<a href=\"{0}\" title=\"{1}\"><img src=\"{2}\" width=\"240\" height=\"180\" alt=\"{3}\" /></a>";
            string title = WebUtility.HtmlEncode(Title);
            return string.Format(item, WebUtility.HtmlEncode(URL), title, WebUtility.HtmlEncode(SmallURL), title);
        }

    }
}
