/*
 * Computes a file's SHA-256 by streaming its contents and returns the digest as uppercase
 * hexadecimal text.
 */
using System.Security.Cryptography;
using System.Text;

namespace DataTransferLibrary;

// https://stackoverflow.com/questions/3984138/hash-string-in-c-sharp
public static class Hashes
{
    public static string GetFileHash(string filePath)
    {
        using (var sha256 = SHA256.Create())
        {
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                byte[] hashBytes = sha256.ComputeHash(fileStream);
                var sb = new StringBuilder();
                // "X2" gives two uppercase hex digits per byte, e.g. 10 becomes "0A", so the 32
                // digest bytes yield 64 characters.
                foreach (var b in hashBytes)
                    sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }
    }
}
