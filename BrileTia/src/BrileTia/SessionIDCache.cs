namespace BrileTia
{
    public class SessionIDCache
    {
        private static SessionIDCache c;

        public static SessionIDCache Instance()
        {
            if (c == null)
            {
                c = new SessionIDCache();
            }
            return c;
        }

        public string SessionID { get; set; } = "";
        public API.Session Session { get; internal set; }
    }
}
