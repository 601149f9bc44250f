/*
 * Wraps Bouncy Castle and .NET primitives for license handling: AES in counter mode, ECDSA over
 * secp256r1 with SHA-256, random bytes, passphrase-derived AES keys and key check values. EC keys
 * travel as raw bytes. Public keys are compressed points, usually without their leading 0x02 byte.
 * Private keys are big-endian scalars. Import and export are built to undo each other. Encryption
 * and decryption need the same key and IV, usually built by CreateIV from a shared salt.
 */
using System;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using System.Security.Cryptography;
using System.Text;

namespace VeldaNix.Licenses
{

    internal class LicenseCrypto
    {
        private const string AesAlgorithm = "AES";
        /// <summary>
        /// Counter mode without padding, so the output is always exactly as long as the input.
        /// </summary>
        private const string AesCtrAlgorithm = "AES/CTR/NoPadding";

        private const string EccCurve = "secp256r1";
        private const string EccAlgorithm = "ECDSA";
        private const string EccSignatureAlgorithm = "SHA256withECDSA";

        /// <summary>
        /// One generator shared by every GetRandomBytes call.
        /// </summary>
        private static RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();

        /// <summary>
        /// Repeats the salt cyclically to fill 8 bytes, so a 3-byte salt {a,b,c} gives
        /// a,b,c,a,b,c,a,b. An empty salt throws DivideByZeroException from the modulo.
        /// </summary>
        internal static byte[] CreateIV(byte[] salt)
        {
            byte[] iv = new byte[8];

            for (int i = 0; i < iv.Length; i++)
            {
                iv[i] = salt[i % salt.Length];
            }

            return iv;
        }

        internal static byte[] AES_CTR_Encrypt(byte[] aesKey, byte[] plainText, byte[] iv)
        {
            IBufferedCipher cipher = CipherUtilities.GetCipher(AesCtrAlgorithm);

            cipher.Init(
                true,
                new ParametersWithIV(ParameterUtilities.CreateKeyParameter(AesAlgorithm, aesKey), iv)
            );

            return cipher.DoFinal(plainText);
        }

        /// <summary>
        /// Counter mode applies the same keystream both ways, so this mirrors AES_CTR_Encrypt with
        /// only the direction flag changed.
        /// </summary>
        internal static byte[] AES_CTR_Decrypt(byte[] aesKey, byte[] cipherText, byte[] iv)
        {
            IBufferedCipher cipher = CipherUtilities.GetCipher(AesCtrAlgorithm);

            cipher.Init(
                false,
                new ParametersWithIV(ParameterUtilities.CreateKeyParameter(AesAlgorithm, aesKey), iv)
            );

            return cipher.DoFinal(cipherText);
        }

        internal static ECPublicKeyParameters ImportPublicKey(byte[] encodedPublicKey, bool restorePrefix = true)
        {
            // Re-adds the 0x02 compressed-point prefix that ExportPublicKey strips. Pass false for
            // a full 33-byte encoding, which includes those starting with 0x03.
            if (restorePrefix)
            {
                byte[] publicKey = new byte[encodedPublicKey.Length + 1];
                publicKey[0] = 2;
                Array.Copy(encodedPublicKey, 0, publicKey, 1, encodedPublicKey.Length);
                encodedPublicKey = publicKey;
            }

            X9ECParameters curve = SecNamedCurves.GetByName(EccCurve);

            if (curve == null) return null;

            ECDomainParameters parameters = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H, curve.GetSeed());

            return new ECPublicKeyParameters(
                EccAlgorithm,
                curve.Curve.DecodePoint(encodedPublicKey),
                parameters
            );
        }

        /// <summary>
        /// The scalar is read as big-endian. The leading 0x00 keeps it non-negative, because
        /// BigInteger(byte[]) reads two's complement and would treat a first byte of 0x80 or more
        /// as a sign.
        /// </summary>
        internal static ECPrivateKeyParameters ImportPrivateKey(byte[] encodedPrivateKey)
        {
            encodedPrivateKey = LicenseUtils.Concat(0x00, encodedPrivateKey);

            X9ECParameters curve = SecNamedCurves.GetByName(EccCurve);

            if (curve == null) return null;

            ECDomainParameters parameters = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H, curve.GetSeed());

            return new ECPrivateKeyParameters(
                EccAlgorithm,
                new BigInteger(encodedPrivateKey),
                parameters
            );
        }

        internal static ECPublicKeyParameters ExtractPublicKey(ECPrivateKeyParameters privateKey)
        {
            X9ECParameters curve = SecNamedCurves.GetByName(EccCurve);

            ECDomainParameters parameters = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H, curve.GetSeed());

            // The public point is the generator multiplied by the private scalar d.
            Org.BouncyCastle.Math.EC.ECPoint q = curve.G.Multiply(privateKey.D);

            return new ECPublicKeyParameters(EccAlgorithm, q, parameters);
        }

        internal static byte[] ExportPublicKey(ECPublicKeyParameters publicKey, bool removePrefix = true)
        {
            // Gives the compressed form: one prefix byte, 0x02 for even y or 0x03 for odd y,
            // followed by the 32-byte x coordinate.
            byte[] encodedPublicKey = publicKey.Q.GetEncoded(true);

            // Only the 0x02 prefix is dropped. Points with odd y come back as 33 bytes, and
            // callers must import them with restorePrefix set to false.
            if (removePrefix && encodedPublicKey != null && encodedPublicKey.Length == 33 && encodedPublicKey[0] == 2)
            {
                byte[] shorterPublicKey = new byte[32];
                Array.Copy(encodedPublicKey, 1, shorterPublicKey, 0, 32);
                encodedPublicKey = shorterPublicKey;
            }

            return encodedPublicKey;
        }

        /// <summary>
        /// Hashes the message with SHA-256 before signing. ECDSA uses a random nonce, so signing
        /// the same message twice yields different signatures.
        /// </summary>
        internal static byte[] Sign(ECPrivateKeyParameters privateKey, byte[] message)
        {
            ISigner signer = SignerUtilities.GetSigner(EccSignatureAlgorithm);

            signer.Init(true, privateKey);
            signer.BlockUpdate(message, 0, message.Length);

            return signer.GenerateSignature();
        }

        internal static bool Verify(ECPublicKeyParameters publicKey, byte[] message, byte[] signature)
        {
            ISigner signer = SignerUtilities.GetSigner(EccSignatureAlgorithm);

            signer.Init(false, publicKey);
            signer.BlockUpdate(message, 0, message.Length);

            return signer.VerifySignature(signature);
        }

        internal static byte[] GetRandomBytes(int length)
        {
            byte[] data = new byte[length];

            random.GetBytes(data);

            return data;
        }

        internal static byte[] PassphraseToAesKey(String passphrase)
        {
            // The fixed prefix separates this hash from any other SHA-1 taken of the bare
            // passphrase.
            byte[] buffer = Encoding.UTF8.GetBytes("VeldaNix.PassPhrase:" + passphrase);
            SHA1CryptoServiceProvider provider = new SHA1CryptoServiceProvider();
            byte[] hash = provider.ComputeHash(buffer);

            byte[] aesKey = new byte[16];

            // Keeps bytes 2 through 17 of the 20-byte SHA-1 digest as a 128-bit AES key.
            Array.Copy(hash, 2, aesKey, 0, 16);

            return aesKey;
        }

        /// <summary>
        /// Encrypts one all-zero block with the key and returns its first length bytes, 3 by
        /// default. Matching values show that two parties hold the same key without revealing it. A
        /// length above 16 makes Array.Copy throw.
        /// </summary>
        internal static byte[] GetAesKcv(byte[] aesKey, int length = 3)
        {
            AesCryptoServiceProvider provider = new AesCryptoServiceProvider();

            provider.BlockSize = 128;
            provider.Key = aesKey;
            // ECB ignores the IV; it is set only to give the provider a value.
            provider.IV = new byte[16];
            provider.Padding = PaddingMode.None;
            provider.Mode = CipherMode.ECB;

            ICryptoTransform enc = provider.CreateEncryptor();

            byte[] buffer = new byte[16];
            byte[] output = enc.TransformFinalBlock(buffer, 0, 16);
            byte[] kcv = new byte[length];

            Array.Copy(output, 0, kcv, 0, length);

            return kcv;
        }
    }
}
