using DGUSUtility;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using System;
using System.Security.Cryptography;
using System.Text;

namespace DGUSCore.Core
{
    /// <summary>
    /// The key-protected export package of a page (kind 0), keyboard (kind 1) or UIC font (kind 2):
    /// the page JSON and its background JPEG, encrypted with AES-256-GCM under a key derived from
    /// the key string by PBKDF2-SHA256 with a random salt. Numbers are big-endian:
    /// <para>0 magic "UICP" (4 bytes), 4 kind (UInt16), 6 salt (16 bytes), 22 nonce (12 bytes),
    /// 34 JSON length (UInt32), 38 JPEG length (UInt32), 42 ciphertext of the JSON followed by the
    /// JPEG, then the 16-byte tag. The 42 header bytes are authenticated with the ciphertext, so a
    /// wrong key or any changed byte fails the tag check.</para>
    /// </summary>
    public static class UICPageImportAndExport
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("UICP");
        private const int SaltLength = 16;
        private const int NonceLength = 12;
        private const int TagLength = 16;
        private const int KeyLength = 32;
        private const int Iterations = 600000;
        private const int KindOffset = 4;
        private const int SaltOffset = 6;
        private const int NonceOffset = SaltOffset + SaltLength;
        private const int BmlLengthOffset = NonceOffset + NonceLength;
        private const int JpgLengthOffset = BmlLengthOffset + 4;
        private const int HeaderLength = JpgLengthOffset + 4;

        /// <summary>
        /// Packs bmlRaw (the page JSON) and jpgRaw (its image, may be empty) of the given kind
        /// under key into raw. Returns 0, or Errors.ErrorEncryptFailure with raw null.
        /// </summary>
        public static int Export(int kind, byte[] bmlRaw, byte[] jpgRaw, string key, out byte[] raw)
        {
            raw = null;
            try
            {
                byte[] salt = RandomNumberGenerator.GetBytes(SaltLength);
                byte[] nonce = RandomNumberGenerator.GetBytes(NonceLength);

                byte[] magic = Magic;
                byte[] header = new byte[HeaderLength];
                ByteArrayHelper.WriteArray(ref header, 0, ref magic);
                ByteArrayHelper.WriteUInt16(ref header, KindOffset, (UInt16)kind);
                ByteArrayHelper.WriteArray(ref header, SaltOffset, ref salt);
                ByteArrayHelper.WriteArray(ref header, NonceOffset, ref nonce);
                ByteArrayHelper.WriteUInt32(ref header, BmlLengthOffset, (UInt32)bmlRaw.Length);
                ByteArrayHelper.WriteUInt32(ref header, JpgLengthOffset, (UInt32)jpgRaw.Length);

                byte[] plain = new byte[bmlRaw.Length + jpgRaw.Length];
                ByteArrayHelper.WriteArray(ref plain, 0, ref bmlRaw);
                ByteArrayHelper.WriteArray(ref plain, bmlRaw.Length, ref jpgRaw);

                byte[] cipher = new byte[plain.Length];
                byte[] tag = new byte[TagLength];
                using (AesGcm aes = new AesGcm(DeriveKey(key, salt), TagLength))
                {
                    aes.Encrypt(nonce, plain, cipher, tag, header);
                }

                byte[] result = new byte[HeaderLength + cipher.Length + TagLength];
                ByteArrayHelper.WriteArray(ref result, 0, ref header);
                ByteArrayHelper.WriteArray(ref result, HeaderLength, ref cipher);
                ByteArrayHelper.WriteArray(ref result, HeaderLength + cipher.Length, ref tag);
                raw = result;
                return (int)Errors.OK;
            }
            catch (Exception e)
            {
                Logger.Debug(string.Format("Exception: {0}", e.Message));
                return (int)Errors.ErrorEncryptFailure;
            }
        }

        /// <summary>
        /// Unpacks raw with key into the page JSON (bmlData) and its image (jpgData, empty when the
        /// package has none). Returns 0; Errors.ErrorDecryptFailure when raw is not such a package,
        /// is damaged or the key is wrong; Errors.Error when it holds another kind. On failure both
        /// outputs are null.
        /// </summary>
        public static int Import(int kind, byte[] raw, string key, out byte[] bmlData, out byte[] jpgData)
        {
            bmlData = null;
            jpgData = null;
            try
            {
                if (raw.Length < HeaderLength + TagLength)
                {
                    return (int)Errors.ErrorDecryptFailure;
                }
                for (int i = 0; i < Magic.Length; i++)
                {
                    if (raw[i] != Magic[i])
                    {
                        return (int)Errors.ErrorDecryptFailure;
                    }
                }
                long bmlLength = ByteArrayHelper.ReadUInt32(ref raw, BmlLengthOffset);
                long jpgLength = ByteArrayHelper.ReadUInt32(ref raw, JpgLengthOffset);
                if (HeaderLength + bmlLength + jpgLength + TagLength != raw.Length)
                {
                    return (int)Errors.ErrorDecryptFailure;
                }

                byte[] header = raw.AsSpan(0, HeaderLength).ToArray();
                byte[] salt = raw.AsSpan(SaltOffset, SaltLength).ToArray();
                byte[] nonce = raw.AsSpan(NonceOffset, NonceLength).ToArray();
                byte[] cipher = raw.AsSpan(HeaderLength, (int)(bmlLength + jpgLength)).ToArray();
                byte[] tag = raw.AsSpan(raw.Length - TagLength, TagLength).ToArray();

                byte[] plain = new byte[cipher.Length];
                using (AesGcm aes = new AesGcm(DeriveKey(key, salt), TagLength))
                {
                    aes.Decrypt(nonce, cipher, tag, plain, header);
                }

                // The kind is checked only after the tag, so a changed kind field reads as damage.
                if (ByteArrayHelper.ReadUInt16(ref raw, KindOffset) != (UInt16)kind)
                {
                    return (int)Errors.Error;
                }

                bmlData = plain.AsSpan(0, (int)bmlLength).ToArray();
                jpgData = plain.AsSpan((int)bmlLength).ToArray();
                return (int)Errors.OK;
            }
            catch (Exception e)
            {
                Logger.Debug(string.Format("Exception: {0}", e.Message));
                return (int)Errors.ErrorDecryptFailure;
            }
        }

        /// <summary>
        /// The AES key: PBKDF2 with HMAC-SHA256 over the UTF-8 bytes of the key string.
        /// </summary>
        private static byte[] DeriveKey(string key, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(key), salt, Iterations, HashAlgorithmName.SHA256, KeyLength);
        }
    }
}
