/*
 * Encrypts and decrypts strings; the stored planner password is decrypted before the token
 * request.
 */
using System.Security.Cryptography;


namespace OnlineSyncCommon.Utils
{
    public interface IEncrypter
    {
        string EncryptString(string text);
        string DecryptString(string text);
    }
}
