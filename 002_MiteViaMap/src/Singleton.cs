namespace MiteVia
{
    /// <summary>
    /// One shared instance of T, made on first use. While that first instance is being
    /// constructed, Instance is still null, so T's constructor can tell a direct "new" from the
    /// one made here.
    /// </summary>
    public class Singleton<T> where T : class, new()
    {
        private static readonly object instanceLock = new object();
        private static T instance;
        private static bool creating;

        public static T Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null && !creating)
                    {
                        creating = true;
                        try
                        {
                            instance = new T();
                        }
                        finally
                        {
                            creating = false;
                        }
                    }
                    return instance;
                }
            }
        }
    }
}
