/*
 * Supplies the API key and shared secret used to build the Flickr client.
 */
namespace TELDAFEN.FlickrManager
{
    class APIDetails
    {
        public const string API_KEY = "YOUR_API_KEY";
        public const string SHARED_SECRET = "YOUR_SHARED_SECRET";
    }
}
