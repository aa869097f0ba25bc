namespace BrileTia
{
    /// <summary>Shared by the pages and ApiService: the page refresh callback and the inactivity timeout.</summary>
    public class RefreshService
    {
        public Action Refresh { get; set; }
        public int minutesOfTimeout { get; set; } = 15;
    }
}
