/*
 * Command codes placed as the first byte of each request, plus the operation kinds reported
 * through the manager's events.
 */
namespace AnalizatorCAN
{
    /// <summary>
    /// Every value fits in one byte, so the (byte) casts used when building requests keep it
    /// intact.
    /// </summary>
    public enum ExpansionCommand : ushort
    {
        JMPBOOT_CMD = 0x0041,        // 'A'
        REBOOT_CMD = 0x0042,        // 'B'
        VERSION_APP_CMD = 0x0050,        // 'P'
        VERSION_BOOT = 0x0051,        // 'Q'
        RAM_WRITE_CMD = 0x0077,      // 'w'
        RAM_RUN_CMD = 0x0078,        // 'x'
        FLASH_CLEAR_CMD = 0x63,//  'c'   
        FLASH_WRITE_CMD = 0x67,//  'g'    
        EEPROMWRITE_CMD = 0x57 , //'W'
        EEPROMREAD_CMD = 0x52 ,// 'R'
        EEPROMCLEAR_CMD = 0x43 ,// 'C'
    }
    public enum OperationType
    {
        None,
        ReadEeprom,
        WriteEeprom,
        Flash
    }

    


    
}
