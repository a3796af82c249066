/*
 * Holds a group's ID and title, filled from a photo's group contexts.
 */
namespace TELDAFEN.FlickrManager.DataTypes
{
    public class GroupData
    {
        public GroupData(string id, string title)
        {
            ID = id;
            Title = title;
        }
        public string ID { get; private set; }
        public string Title { get; private set; }
    }
}
