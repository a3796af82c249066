/*
 * Serves Flickr calls for one user ID. It fetches a page of the user's public photos with view
 * counts and square thumbnail URLs. It also fetches photo details and the groups a photo is in,
 * mapped to GroupData.
 */
using System.Collections.Generic;
using System.Linq;
using FlickrNet;
using TELDAFEN.FlickrManager.DataTypes;

namespace TELDAFEN.FlickrManager
{
    class FlickrOperator
    {
        private Flickr m_flickr;
        private string m_userID;

        public FlickrOperator(Flickr flickr,string userID)
        {
            m_flickr = flickr;
            m_userID = userID;
        }

        public PublicGroupInfoCollection GetUserGroups()
        {
            return m_flickr.PeopleGetPublicGroups(m_userID);
        }

        public PhotoCollection GetCollectionPage(int page, int perPage)
        {
            GetUserGroups();
            // Only the Views and SquareUrl extras are requested, so other optional photo fields
            // stay unset.
            return m_flickr.PeopleGetPublicPhotos(
                m_userID, page, perPage, SafetyLevel.Restricted, PhotoSearchExtras.Views | PhotoSearchExtras.SquareUrl);
        }

        public PhotoInfo GetPhotoInfo(string photoID)
        {
            return m_flickr.PhotosGetInfo(photoID);
        }

        public GroupData[] GetGroups(string photoID)
        {
            AllContexts all = m_flickr.PhotosGetAllContexts(photoID);

            List<GroupData> groupsToPhoto = new List<GroupData>();
            // Only group contexts are copied; set contexts are ignored.
            foreach (ContextGroup group in all.Groups)
            {
                groupsToPhoto.Add(new GroupData(group.GroupId, group.Title));
            }

            return groupsToPhoto.ToArray();
        }

    }
}
