/*
 * Board state from version detection; Unknown means the detection threw.
 */
namespace AnalizatorCAN
{
    public enum ExpansionMode
    {
        Unknown,
        Bootloader,
        Application
    }
}
