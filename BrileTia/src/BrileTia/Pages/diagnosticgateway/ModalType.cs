/*
 * Four modal kinds; Info is 0 and so the default value.
 */
namespace BrileTia.Pages.diagnosticgateway
{
    public enum ModalType
    {
        Info,
        Warning,
        Error,
        Busy
    }

}
