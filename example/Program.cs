/*
 * Runs a console walk-through of LicenseCrypto. A passphrase becomes an AES key, printed with its
 * check value. The message is encrypted in CTR mode under an IV built from random bytes, then
 * decrypted back. A random private key signs the message, and its public key, exported and
 * imported again, verifies the message and an altered copy.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;

namespace VeldaNix.Licenses.Example
{

    internal class Program
    {
        private static int Main(string[] args)
        {
            // Exactly two arguments are needed; otherwise the usage line is printed and exit code
            // 1 is returned.
            if (args.Length != 2)
            {
                Console.WriteLine("usage: dotnet run --project example -- <passphrase> <message>");
                return 1;
            }

            byte[] message = Encoding.UTF8.GetBytes(args[1]);

            byte[] aesKey = LicenseCrypto.PassphraseToAesKey(args[0]);
            Console.WriteLine("AES key:         " + Convert.ToHexStringLower(aesKey));
            Console.WriteLine("key check value: " + Convert.ToHexStringLower(LicenseCrypto.GetAesKcv(aesKey)));

            // The IV is printed with the ciphertext because decryption needs the same key and IV.
            byte[] iv = LicenseCrypto.CreateIV(LicenseCrypto.GetRandomBytes(8));
            byte[] cipherText = LicenseCrypto.AES_CTR_Encrypt(aesKey, message, iv);
            Console.WriteLine("IV:              " + Convert.ToHexStringLower(iv));
            Console.WriteLine("encrypted:       " + Convert.ToHexStringLower(cipherText));
            Console.WriteLine("decrypted:       " + Encoding.UTF8.GetString(LicenseCrypto.AES_CTR_Decrypt(aesKey, cipherText, iv)));

            ECPrivateKeyParameters privateKey = LicenseCrypto.ImportPrivateKey(LicenseCrypto.GetRandomBytes(32));
            byte[] encodedPublicKey = LicenseCrypto.ExportPublicKey(LicenseCrypto.ExtractPublicKey(privateKey));
            // The restore flag is set only for a 32-byte export, as in the tests, where a 32-byte
            // encoding is imported with the flag and a 33-byte one without it.
            ECPublicKeyParameters publicKey = LicenseCrypto.ImportPublicKey(encodedPublicKey, encodedPublicKey.Length == 32);
            Console.WriteLine("public key:      " + Convert.ToHexStringLower(encodedPublicKey));

            byte[] signature = LicenseCrypto.Sign(privateKey, message);
            Console.WriteLine("signature:       " + Convert.ToHexStringLower(signature));
            Console.WriteLine("verified:        " + LicenseCrypto.Verify(publicKey, message, signature));
            // Appending one character to the signed text should make this print False.
            Console.WriteLine("changed message: " + LicenseCrypto.Verify(publicKey, Encoding.UTF8.GetBytes(args[1] + "!"), signature));

            return 0;
        }
    }
}
