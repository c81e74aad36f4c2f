/*
 * Holds the settings for one container stream: compression method, encryption method, key ID, an
 * AES instance and optional RSA key XML. The constructors choose the encryption method, and both
 * setAESKey overloads make sure an AES instance exists, creating an AES-256 CBC/PKCS7 one with a
 * random key and IV when none is given. Both overloads also move Encryption from None to AES256.
 * When reading, LoadFileHeader copies methods from a parsed header and LoadCypherBlock rebuilds
 * the AES instance from a QCCCypherBlock. Each returns false when the magic or version check
 * fails. QCCCypherBlock is a packed 72-byte layout: four single-byte fields after the signature,
 * then 32-byte key and IV buffers.
 */
using System;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace JaldaTro
{
    public class QCCParameters
    {
        internal const int QCCMagic = 0x2B434351;
        internal const byte QCCVersion = 0x31;

        /// <summary>
        /// The same 32-bit magic value repeated in both halves of a 64-bit value.
        /// </summary>
        internal static long QCCMagicLong { get { return 0x2B4343512B434351; } }

        // For C#, somehow we need to make key just a string and mark it as the default key.
        private static String defaultyek = "REPLACE_WITH_32_CHAR_DEFAULT_KEY";

        private Aes _aes;
        internal bool isDefaultKey;

        public CompressMethod Compression { get; set; }
        public EncryptMethod Encryption { get; set; }
        public byte EncryptionKeyID { get; set; }
        public Aes AES { get { return _aes; } set { setAESKey(value); } }

        public string RSAKeyXml { get; set; }

        /// <summary>
        /// No encryption is set up and AES stays null until setAESKey or the AES setter is called.
        /// </summary>
        public QCCParameters(CompressMethod compression = CompressMethod.GZIP)
        {
            Compression = compression;
            Encryption = EncryptMethod.None;
        }

        public QCCParameters(bool DefaultAESKey, CompressMethod compression = CompressMethod.GZIP)
        {
            Compression = compression;
            Encryption = EncryptMethod.AES256;
            isDefaultKey = DefaultAESKey;
            // A false flag passes a null key, so setAESKey creates a fresh instance with a random
            // key and IV.
            setAESKey(DefaultAESKey ? defaultyek : null);
        }

        public QCCParameters(Aes AESKey, CompressMethod compression = CompressMethod.GZIP)
        {
            Compression = compression;
            Encryption = EncryptMethod.AES256;
            setAESKey(AESKey);
        }

        /// <summary>
        /// A null RSAKeyXml first sets None, but setAESKey then switches it to AES256, so this
        /// constructor never ends with no encryption.
        /// </summary>
        public QCCParameters(string RSAKeyXml, Aes AESKey = null, CompressMethod compression = CompressMethod.GZIP)
        {
            this.RSAKeyXml = RSAKeyXml;
            Compression = compression;
            Encryption = RSAKeyXml == null ? EncryptMethod.None : EncryptMethod.RSA;
            setAESKey(AESKey);
        }

        public void setAESKey(Aes aes = null)
        {
            if (aes == null)
            {
                aes = new AesCryptoServiceProvider()
                {
                    BlockSize = 128,
                    KeySize = 256,
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.PKCS7
                };
                aes.GenerateKey();
                aes.GenerateIV();
            }
            _aes = aes;
            if (Encryption == EncryptMethod.None)
                Encryption = EncryptMethod.AES256;
        }

        // string key: length = 128, 192, or 256 bits (16, 24 or 32 bytes)
        public void setAESKey(String key, String iv = null)
        {
            if ((key == null) || (_aes == null))
                setAESKey((Aes)null);

            if (key != null)
                _aes.Key = Encoding.UTF8.GetBytes(key);
            if (iv != null)
                _aes.IV = Encoding.UTF8.GetBytes(iv);
            if (Encryption == EncryptMethod.None)
                Encryption = EncryptMethod.AES256;
        }

        internal bool LoadFileHeader(QCCFileHeader header)
        {
            // Versions newer than QCCVersion are rejected, while older or equal ones are accepted.
            if ((header.Magic != QCCMagic) || (header.Version > QCCVersion))
                return false;
            Encryption = (EncryptMethod)header.EncryptionType;
            EncryptionKeyID = header.EncryptionKeyID;
            Compression = (CompressMethod)header.CompressionType;
            return true;
        }

        internal bool LoadCypherBlock(QCCCypherBlock cypher)
        {
            if (cypher.Signature != QCCMagic)
                return false;

            // Cleared first so that it ends up true only when the default-key branch below is
            // taken.
            isDefaultKey = false;
            // When both lengths are zero, the current AES instance and its key and IV are kept
            // unchanged.
            if ((cypher.KeyLen > 0) || (cypher.IVLen > 0))
            {
                // Whichever of the IV or key the block omits is copied from this current instance,
                // so AES must already be set in that case, except in the default-key branch, which
                // does not read cp.Key.
                var cp = AES;
                var aes = new AesCryptoServiceProvider()
                {
                    BlockSize = cypher.IVLen > 0 ? cypher.IVLen * 8 : 128,
                    KeySize = cypher.KeyLen > 0 ? cypher.KeyLen * 8 : 256,
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.PKCS7
                };
                if (cypher.IVLen > 0) aes.IV = cypher.AESIV.Take((int)cypher.IVLen).ToArray();
                else aes.IV = cp.IV;
                if (cypher.KeyLen > 0) aes.Key = cypher.AESKey.Take((int)cypher.KeyLen).ToArray();
                else if (cypher.isDefaultKey)
                {
                    aes.Key = Encoding.UTF8.GetBytes(defaultyek);
                    isDefaultKey = true;
                }
                else aes.Key = cp.Key;
                // This goes through the property setter, so setAESKey also switches Encryption
                // from None to AES256.
                AES = aes;
            }
            return true;
        }
    }

    // https://stackoverflow.com/q/10378531
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct QCCCypherBlock
    {
        [FieldOffset(0)]
        public int Signature;
        [FieldOffset(4)]
        public byte KeyLen;
        [FieldOffset(5)]
        public byte IVLen;
        [FieldOffset(6)]
        public bool isDefaultKey;
        [FieldOffset(7)]
        public byte Reserved;
        [FieldOffset(8), MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] AESKey;
        [FieldOffset(40), MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] AESIV;

        /// <summary>
        /// A default struct has null arrays. Init allocates 32-byte buffers to match SizeConst
        /// before the struct is filled or marshalled.
        /// </summary>
        public void Init()
        {
            KeyLen = IVLen = 0;
            Signature = 0;
            Reserved = 0;
            AESKey = new byte[32];
            AESIV = new byte[32];
        }
    }
}
