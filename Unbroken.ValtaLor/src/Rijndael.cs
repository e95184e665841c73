/*
 * Encrypts and decrypts with BouncyCastle's Rijndael engine at a 256-bit block size, in CBC mode
 * with PKCS7 padding, using a 32-byte key and a 32-byte seed as the IV. The Guid overloads format
 * both values as 32 hex digits and pass them to the string overloads. The string overloads
 * ASCII-encode the key and seed, convert the payload to or from Base64, and hand off to the byte
 * overloads, which run the cipher. GenerateKey and GenerateSeed return strings of the required
 * length.
 */
using System;
using System.Text;

using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace Unbroken.ValtaLor
{
    public static class Rijndael
    {
        public static string Encrypt(string value, Guid key, Guid seed)
        {
            return Encrypt(value, key.ToString("N"), seed.ToString("N"));
        }

        public static string Encrypt(string value, string key, string seed)
        {
            // ASCII gives one byte per character, so 32 characters here become the 32 bytes that
            // the byte overload checks again.
            if (key.Length != 32)
            {
                throw new ArgumentException("Key value must be 32 characters.");
            }
            if (seed.Length != 32)
            {
                throw new ArgumentException("Seed value must be 32 characters.");
            }

            // Characters outside ASCII are encoded as '?' and do not round-trip.
            byte[] valueBytes = Encoding.ASCII.GetBytes(value);
            byte[] keyBytes = Encoding.ASCII.GetBytes(key);
            byte[] seedBytes = Encoding.ASCII.GetBytes(seed);
            byte[] encryptedBytes = Encrypt(valueBytes, keyBytes, seedBytes);
            return Convert.ToBase64String(encryptedBytes);
        }

        public static byte[] Encrypt(byte[] value, byte[] key, byte[] seed)
        {
            if (key.Length != 32)
            {
                throw new ArgumentException("Key value must be 32 bytes.");
            }
            if (seed.Length != 32)
            {
                throw new ArgumentException("Seed value must be 32 bytes.");
            }

            // A 256-bit block is 32 bytes, which is why the seed must be exactly 32 bytes. PKCS7
            // always pads, so 5 input bytes give 32 output bytes and 32 input bytes give 64.
            PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine(256)), new Pkcs7Padding());
            ParametersWithIV parameters = new ParametersWithIV(new KeyParameter(key), seed, 0, 32);
            cipher.Init(true, parameters);

            byte[] output = new byte[cipher.GetOutputSize(value.Length)];
            int length = cipher.ProcessBytes(value, output, 0);
            cipher.DoFinal(output, length);

            return output;
        }

        public static string Decrypt(string value, Guid key, Guid seed)
        {
            return Decrypt(value, key.ToString("N"), seed.ToString("N"));
        }

        public static string Decrypt(string value, string key, string seed)
        {
            if (key.Length != 32)
            {
                throw new ArgumentException("Key value must be 32 characters.");
            }
            if (seed.Length != 32)
            {
                throw new ArgumentException("Seed value must be 32 characters.");
            }

            byte[] valueBytes = Convert.FromBase64String(value);
            byte[] keyBytes = Encoding.ASCII.GetBytes(key);
            byte[] seedBytes = Encoding.ASCII.GetBytes(seed);
            byte[] decryptedBytes = Decrypt(valueBytes, keyBytes, seedBytes);
            // Removes the zero bytes that trail the plaintext in the array the byte overload
            // returns; NUL characters at the end of the real plaintext are removed as well.
            return Encoding.ASCII.GetString(decryptedBytes).TrimEnd('\0');
        }

        public static byte[] Decrypt(byte[] value, byte[] key, byte[] seed)
        {
            if (key.Length != 32)
            {
                throw new ArgumentException("Key value must be 32 bytes.");
            }
            if (seed.Length != 32)
            {
                throw new ArgumentException("Seed value must be 32 bytes.");
            }

            PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine(256)), new Pkcs7Padding());
            ParametersWithIV parameters = new ParametersWithIV(new KeyParameter(key), seed, 0, 32);
            cipher.Init(false, parameters);

            // The array is sized to the ciphertext length. DoFinal strips the padding but its
            // returned count is not used, so zeros remain where the padding was. DoFinal throws if
            // the padding check fails, which a wrong key or seed usually causes.
            byte[] output = new byte[cipher.GetOutputSize(value.Length)];
            int length = cipher.ProcessBytes(value, output, 0);
            cipher.DoFinal(output, length);

            return output;
        }

        public static string GenerateKey()
        {
            return Guid.NewGuid().ToString("N");
        }

        public static string GenerateSeed()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
