/*
 * Logs a message and forwards it to the InformationDialog component held in
 * InformationDialogObject, so any code holding this service can show a popup.
 */
using System.Linq;
using Microsoft.Extensions.Logging;
using BrileTia.Shared;

namespace BrileTia.Services
{
    // Service for showing popups from any place
    public class InformationDialogService
    {
        private readonly ILogger<InformationDialogService> _logger;
        public InformationDialog? InformationDialogObject { get; set; }

        public InformationDialogService(ILogger<InformationDialogService> logger)
        {
            _logger = logger;
        }

        public void ShowInformationDialog(string message)
        {
            _logger.LogInformation("Showing information dialog with message: {Message}", message);
            // When no dialog is assigned, the message is only logged.
            InformationDialogObject?.ShowInformationDialog(message);
        }
    }
}
