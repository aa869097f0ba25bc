/*
 * Carries one mutable flag, InterfaceAvailable, as shared state.
 */
namespace BrileTia
{
    public class AppState
    {
        public bool InterfaceAvailable { get; set; }
    }
}
