using System.Security.Cryptography;
using System.Text;

namespace WelriFen;

/// <summary>Skrót składnika: pierwsze 8 bajtów SHA-256, wielkimi literami.</summary>
public static class HardwareDigest
{
    /// <summary>16 znaków hex z SHA-256 UTF-8 tekstu.</summary>
    public static string Of(string pair)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(pair));
        var sb = new StringBuilder(16);
        // Only the first 8 of the 32 hash bytes are kept, two hex characters each, giving 16
        // uppercase characters.
        for (var i = 0; i < 8; i++) sb.Append(hash[i].ToString("X2"));
        return sb.ToString();
    }
}
