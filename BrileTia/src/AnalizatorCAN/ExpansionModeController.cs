/*
 * Switches the expansion board between bootloader and application by sending the jump or reboot
 * command, each followed by a fixed 500 ms wait. Mode detection is passed straight to the board
 * client.
 */
namespace AnalizatorCAN
{
    public class ExpansionModeController
    {
        private readonly ExpansionBoardClient _board;

        public ExpansionModeController(ExpansionBoardClient board)
        {
            _board = board;
        }

        public Task<(ExpansionMode Mode, string Version)> DetectMode()
            => _board.DetectMode();

        public async Task EnterBootloader()
        {
            await _board.SendCommand(ExpansionCommand.JMPBOOT_CMD);
            await Task.Delay(500);
        }

        public async Task EnterApplication()
        {
            await _board.SendCommand(ExpansionCommand.REBOOT_CMD);
            await Task.Delay(500);
        }
    }
}
