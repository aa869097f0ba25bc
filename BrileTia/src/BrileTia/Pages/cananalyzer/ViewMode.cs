/*
 * Two two-state enums; the first member of each is its default.
 */
namespace BrileTia.Pages.cananalyzer
{

    public enum ViewMode
    {
        Monitor,
        Stream,
    }
    public enum StreamMode
    {
        Stopped,
        Record,
    }

}
