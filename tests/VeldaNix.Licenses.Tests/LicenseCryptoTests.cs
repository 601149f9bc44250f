/*
 * Checks LicenseCrypto against fixed known answers and round trips. These cover AES-CTR
 * encryption, the key and check value derived from a passphrase, public key export and import, and
 * signatures that fail on a changed message. Fresh random bytes must differ between calls.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace VeldaNix.Licenses.Tests
{

    public class LicenseCryptoTests
    {
        /// <summary>
        /// A 32-byte private key whose value is 7, shared by the public key and signature tests.
        /// </summary>
        private const string KeyOf7 = "0000000000000000000000000000000000000000000000000000000000000007";

        private static string Hex(byte[] data) => Convert.ToHexStringLower(data);

        [Fact]
        public void AesCtr_EncryptsToKnownAnswerAndDecryptsBack()
        {
            // The same key that "open sesame" derives in the passphrase test, so both known
            // answers use one key.
            byte[] aesKey = Convert.FromHexString("d9929ff5a2d63e38c2084d71b3c65751");
            byte[] plainText = Encoding.UTF8.GetBytes("Licensed to: Ann, seats=5");
            // Three seed bytes are repeated to fill eight IV bytes, as the next assertion shows.
            byte[] iv = LicenseCrypto.CreateIV(Convert.FromHexString("a1b2c3"));

            byte[] cipherText = LicenseCrypto.AES_CTR_Encrypt(aesKey, plainText, iv);

            Assert.Equal("a1b2c3a1b2c3a1b2", Hex(iv));
            // 25 plaintext bytes give 25 ciphertext bytes, so CTR mode adds no padding.
            Assert.Equal("9a9bba464a02a6c2cb0de7869f496a553bd73d63693899ea98", Hex(cipherText));
            Assert.Equal(plainText, LicenseCrypto.AES_CTR_Decrypt(aesKey, cipherText, iv));
        }

        [Fact]
        public void Passphrase_GivesKnownKeyAndCheckValue()
        {
            byte[] aesKey = LicenseCrypto.PassphraseToAesKey("open sesame");

            Assert.Equal("d9929ff5a2d63e38c2084d71b3c65751", Hex(aesKey));
            // The check value here is three bytes long.
            Assert.Equal("32f700", Hex(LicenseCrypto.GetAesKcv(aesKey)));
        }

        /// <summary>
        /// The first key exports 32 bytes and is imported with the prefix restored; the second
        /// exports 33 bytes starting with 03 and is imported with the flag off.
        /// </summary>
        [Theory]
        [InlineData(KeyOf7, "8e533b6fa0bf7b4625bb30667c01fb607ef9f8b8a80fef5b300628703187b2a3", true)]
        [InlineData("ff00112233445566778899aabbccddeeff00112233445566778899aabbccdd",
            "039ad3b5dc49fb1f0b2e64cd0153b4a49266a43702bd19f692e9cda30362b6697d", false)]
        public void PublicKey_IsExportedWithoutPrefix02AndImportedBack(string privateKey, string expected, bool restorePrefix)
        {
            ECPublicKeyParameters publicKey = LicenseCrypto.ExtractPublicKey(LicenseCrypto.ImportPrivateKey(Convert.FromHexString(privateKey)));
            byte[] encodedPublicKey = LicenseCrypto.ExportPublicKey(publicKey);

            Assert.Equal(expected, Hex(encodedPublicKey));
            // Import is correct when it yields the same curve point Q as the extracted key.
            Assert.Equal(publicKey.Q, LicenseCrypto.ImportPublicKey(encodedPublicKey, restorePrefix).Q);
        }

        [Fact]
        public void Signature_VerifiesOnlyForTheSignedMessage()
        {
            ECPrivateKeyParameters privateKey = LicenseCrypto.ImportPrivateKey(Convert.FromHexString(KeyOf7));
            ECPublicKeyParameters publicKey = LicenseCrypto.ExtractPublicKey(privateKey);
            byte[] message = Encoding.UTF8.GetBytes("Licensed to: Ann, seats=5");

            byte[] signature = LicenseCrypto.Sign(privateKey, message);

            Assert.True(LicenseCrypto.Verify(publicKey, message, signature));
            // Changing only the seat count from 5 to 6 must make verification fail.
            Assert.False(LicenseCrypto.Verify(publicKey, Encoding.UTF8.GetBytes("Licensed to: Ann, seats=6"), signature));
        }

        [Fact]
        public void RandomBytes_HaveTheLengthAskedAndDiffer()
        {
            byte[] first = LicenseCrypto.GetRandomBytes(16);

            Assert.Equal(16, first.Length);
            // Two 16-byte draws should match only with negligible probability.
            Assert.NotEqual(first, LicenseCrypto.GetRandomBytes(16));
        }
    }
}
