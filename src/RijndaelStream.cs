/*
 * Encrypts or decrypts one file into another with AES, using a key derived from a password by
 * PBKDF2-SHA256, and can deflate the data before encryption or inflate it after decryption. One
 * call derives the key, IV and a password check value from a salt, verifies the password when
 * decrypting, and then streams the file body through the cipher.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace GWUtilities.Encryption
{
    public static class RijndaelStream
    {
        private const int SaltSize = 16;
        private const int KeySize = 32;
        private const int BlockSize = 16;
        private const int CheckSize = 16;
        private const int Iterations = 100000;

        // Encrypted file layout: salt, password check value, then the AES (Rijndael, 128-bit block)
        // cipher text of the input, deflated first when bZipped.
        public static void ProcessFiles(string sfnSource, string sfnTarget, string sPassword, bool bZipped, bool bEncrypt)
        {
            using (FileStream fsIn = new FileStream(sfnSource, FileMode.Open, FileAccess.Read))
            using (Aes lAes = Aes.Create())
            {
                byte[] bySalt = new byte[SaltSize];
                // Encrypting makes a fresh random salt. Decrypting takes the salt from the first
                // 16 bytes of the source, and ReadExactly throws if the file is shorter.
                if (bEncrypt)
                    RandomNumberGenerator.Fill(bySalt);
                else
                    fsIn.ReadExactly(bySalt);

                // key, IV and check value all come from the password and the salt
                byte[] byDerived = Rfc2898DeriveBytes.Pbkdf2(sPassword, bySalt, Iterations, HashAlgorithmName.SHA256, KeySize + BlockSize + CheckSize);
                // The 64 derived bytes split as bytes 0–31 for the key, 32–47 for the IV and 48–63
                // for the check value.
                lAes.Key = byDerived[..KeySize];
                lAes.IV = byDerived[KeySize..(KeySize + BlockSize)];
                byte[] byCheck = byDerived[(KeySize + BlockSize)..];

                // The check value is compared before the target is opened, so a wrong password
                // writes nothing.
                if (!bEncrypt)
                {
                    byte[] byHead = new byte[CheckSize];
                    fsIn.ReadExactly(byHead);
                    if (!CryptographicOperations.FixedTimeEquals(byHead, byCheck))
                        throw new ApplicationException("RijndaelStream: wrong password");
                }

                // FileMode.Create overwrites and truncates any existing target.
                using (FileStream fsOut = new FileStream(sfnTarget, FileMode.Create))
                {
                    if (bEncrypt)
                    {
                        fsOut.Write(bySalt);
                        fsOut.Write(byCheck);
                        // The inner deflater is disposed before the CryptoStream, so the
                        // compressed tail is written before the final padded cipher block.
                        using (CryptoStream csOut = new CryptoStream(fsOut, lAes.CreateEncryptor(), CryptoStreamMode.Write))
                        using (Stream sOut = bZipped ? new DeflaterOutputStream(csOut) : csOut)
                            fsIn.CopyTo(sOut);
                    }
                    else
                    {
                        // fsIn already stands past the 32-byte salt and check header, so only the
                        // cipher text reaches the decryptor.
                        using (CryptoStream csIn = new CryptoStream(fsIn, lAes.CreateDecryptor(), CryptoStreamMode.Read))
                        using (Stream sIn = bZipped ? new InflaterInputStream(csIn) : csIn)
                            sIn.CopyTo(fsOut);
                    }
                }
            }
        }
    }
}
