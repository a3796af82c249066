/*
 * Maps a photo's view count to the group it should be in, using the viewsGroups section, where
 * each key is a view threshold and each value a group identifier. A photo falls in the group of
 * the last threshold it has reached; the scan relies on thresholds being listed in ascending
 * order. IsNeedToMove records that target on the photo and reports whether the photo is outside
 * the group or within five views of the next threshold.
 */
namespace TELDAFEN.FlickrViews
{
    using System;
    using System.Collections.Generic;

    using TELDAFEN.FlickrManager.DataTypes;
    
    

    class ViewsManager
    {
        private Dictionary<int, GroupData> m_viewsGroupList = new Dictionary<int, GroupData>();

        public ViewsManager()
        {
            LoadViewsGroups();
        }

        private void LoadViewsGroups()
        {
            var conf = ConfigSettings.Groups;
            if (null == conf)
            {
                return;
            }

            foreach (string key in conf.Settings.AllKeys)
            {
                GroupData groupData = new GroupData(conf.Settings[key].Value.ToString(), key);
                // Keys must be integers. A non-numeric key throws FormatException, and two keys
                // with the same number throw ArgumentException; both escape the constructor.
                m_viewsGroupList.Add(Convert.ToInt32(key), groupData);
            }
        }

        public bool IsNeedToMove(PhotoItem photo)
        {
            bool isLeavingSoon = false;
            GroupData currentGroup = GetGroupShouldBelong(photo, out isLeavingSoon);
            if (null == currentGroup)
            {
                return false;
            }

            photo.Update(currentGroup, isLeavingSoon);

            foreach (GroupData gr in photo.Groups)
            {
                // A photo counts as already in the target group when one of its groups matches by
                // ID or has a title equal to the target ID, ignoring case. A photo in the right
                // group but leaving soon still reports true.
                if (gr.ID == currentGroup.ID || String.Compare(gr.Title, currentGroup.ID, true) == 0)
                {
                    if (isLeavingSoon)
                    {
                        return true;
                    }
                    return false;
                }
            }

            return true;
        }

        private GroupData GetGroupShouldBelong(PhotoItem photo, out bool isLeavingSoon)
        {
            isLeavingSoon = false;
            int currentViews = photo.Views;
            int prevGroupThreshold = 0;
            foreach (int groupThreshold in m_viewsGroupList.Keys)
            {
                // With thresholds 100, 500 and 1000, views 480 stop at 500 with prev 100; 500 -
                // 480 = 20 is more than 5, so group 100 is returned without the flag. Views 497
                // set the flag. Views 50 stop at 100 with prev 0 and get null.
                if (currentViews >= prevGroupThreshold && currentViews < groupThreshold)
                {
                    if (prevGroupThreshold == 0)
                    {
                        return null;
                    }
                    if(groupThreshold - currentViews <= 5)
                    {
                        isLeavingSoon = true;
                    }

                    return m_viewsGroupList[prevGroupThreshold];
                }
                prevGroupThreshold = groupThreshold;
            }

            // Views at or above the last threshold, for example 1200, land here in group 1000 with
            // no leaving flag. ContainsKey covers an empty list, where prev is still 0.
            if ( currentViews >= prevGroupThreshold && m_viewsGroupList.ContainsKey(prevGroupThreshold))
            {
                return m_viewsGroupList[prevGroupThreshold];
            }
            else
                return null;
        }

    }
}
