using Microsoft.AspNetCore.Components;

namespace BrileTia.Services
{
    // Special class to pass messages to the login page
    public class LoginMessageService
    {
        public bool HasMessage { get; set; }
        /// <summary>
        /// MarkupString is rendered as raw HTML, not encoded text.
        /// </summary>
        public MarkupString Message { get; set; }
    }
}
