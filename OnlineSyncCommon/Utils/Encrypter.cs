/*
 * Encrypts and decrypts strings with Rijndael and returns Base64 text. Both directions build the
 * same cipher from the fixed Key and Salt, so output of EncryptString decrypts with DecryptString.
 * Null or empty input returns an empty string in either direction.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using OnlineSyncCommon.Wrappers;

namespace OnlineSyncCommon.Utils
{
    public class Encrypter : IEncrypter
    {
        private readonly log4net.ILog _log;
        
        private const string Key = "<encryption-key>";
        private const string Salt = "<encryption-salt>";

        public Encrypter(log4net.ILog log)
        {
            _log = log;
        }

        public string EncryptString(string text)
        {
            _log.Info("EncryptString");

            if(string.IsNullOrEmpty(text))
            {
                return "";
            }

            using(var encryptor = GetEncryptor())
            {
                var encryptorTransform = encryptor.CreateEncryptor(encryptor.Key, encryptor.IV);

                var ms = new MemoryStream();
                using(var cs = new CryptoStream(ms, encryptorTransform, CryptoStreamMode.Write))
                {
                    using(var sw = new StreamWriter(cs))
                    {
                        sw.Write(text);
                    }
                }

                // ToArray is called after the writer and CryptoStream are disposed, which is when
                // the final padded block is written; MemoryStream allows ToArray after closing.
                return Convert.ToBase64String(ms.ToArray());
            }
       }

        public string DecryptString(string text)
        {
            _log.Info("DecryptString");

            if(string.IsNullOrEmpty(text))
            {
                return "";
            }

            using(var encryptor = GetEncryptor())
            {
                var encryptorTransform = encryptor.CreateDecryptor(encryptor.Key, encryptor.IV);

                // Input that is not valid Base64 throws FormatException, and a wrong key or
                // damaged data fails with CryptographicException during the read.
                var cipherText = Convert.FromBase64String(text);
                using(var ms = new MemoryStream(cipherText))
                {
                    var cs = new CryptoStream(ms, encryptorTransform, CryptoStreamMode.Read);

                    using(var sr = new StreamReader(cs))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
       }

        private RijndaelManaged GetEncryptor()
        {
            _log.Info("GetEncryptor");

            var saltBytes = Encoding.ASCII.GetBytes(Salt);
            // PBKDF2 over Key and the ASCII salt bytes gives a repeatable byte stream, so each
            // call yields the same key and IV.
            using(var key = new Rfc2898DeriveBytes(Key, saltBytes))
            {
                var r = new RijndaelManaged();
                // With the default 256-bit key and 128-bit block, the first 32 derived bytes form
                // the key and the next 16 form the IV.
                r.Key = key.GetBytes(r.KeySize / 8);
                r.IV = key.GetBytes(r.BlockSize / 8);
                return r;
            }
        }
    }
}
