/*
 * Lazily creates one shared instance holding a session ID, initially empty, and the API session,
 * so every Instance() caller sees the same values.
 */
namespace BrileTia
{
    public class SessionIDCache
    {
        private static SessionIDCache instance;

        public static SessionIDCache Instance()
        {
            if (instance == null)
            {
                instance = new SessionIDCache();
            }
            return instance;
        }

        public string SessionID { get; set; } = "";
        public API.Session Session { get; internal set; }
    }
}
