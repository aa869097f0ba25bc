/*
 * Lists column alignments; Left is 0, so default(ColumnAlign) is Left.
 */
namespace BrileTia.Pages.cananalyzer
{
    public enum ColumnAlign
    {
        Left,
        Center,
        Right
    }




}
