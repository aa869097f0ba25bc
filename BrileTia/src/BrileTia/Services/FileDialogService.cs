using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace BrileTia.Services
{
    /// <summary>Open and save dialogs of the main window (Avalonia's own pickers), callable from the pages.</summary>
    public class FileDialogService
    {
        private readonly windowBrowser window;
        private readonly CryptoService cryptoService;

        public FileDialogService(windowBrowser window, CryptoService cryptoService)
        {
            this.window = window;
            this.cryptoService = cryptoService;
        }

        /// <summary>Name and content of the picked file; (null, null) when the dialog is cancelled.</summary>
        public virtual Task<(string, byte[])> OpenFileDialog() => Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false });
            if (files.Count == 0)
                return ((string)null, (byte[])null);
            await using var stream = await files[0].OpenReadAsync();
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            return (files[0].Name, memory.ToArray());
        });

        public virtual Task SaveFileDialog(string fileName, byte[] data) => Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { SuggestedFileName = fileName });
            if (file == null)
                return;
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(data);
        });

        /// <summary>Saves a log encrypted, as the box window keeps its .dat logs.</summary>
        public Task SaveLogsDialog(byte[] data) =>
            SaveFileDialog($"log {DateTime.Now:yyyyMMdd_HHmmss}.dat", cryptoService.Encrypt(data));
    }
}
