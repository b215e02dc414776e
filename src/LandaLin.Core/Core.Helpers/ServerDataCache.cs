using System.Collections;

namespace Core.Helpers
{
    /// <summary>
    /// The application's in-memory cache, one for the whole server.
    /// AppValues holds the cached replies and their timestamps by key; a missing key reads as null.
    /// </summary>
    public class ServerDataCache
    {
        private static readonly ServerDataCache instance = new ServerDataCache();

        private readonly Hashtable appValues = Hashtable.Synchronized(new Hashtable());

        public static ServerDataCache Instance
        {
            get { return instance; }
        }

        public Hashtable AppValues
        {
            get { return appValues; }
        }
    }
}
