using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;

namespace JaldaTro
{
    // Package file layout, all integers little-endian:
    //  - 0: QCCFileHeader (32 bytes). Magic = QCCParameters.QCCMagic, Version <= QCCVersion, HeaderLen = 32.
    //  - 32: the cipher segment, CypherLen bytes, present only when EncryptionType is AES256: a 16-byte IV, then
    //    the 72-byte QCCCypherBlock (fields at their declared offsets) encrypted with AES-CBC/PKCS7 under the
    //    reader's key (QCCParameters.AES, the default key unless one is given) and that IV.
    //    QCCParameters.LoadCypherBlock turns it into the payload key and IV (key length 0 keeps the reader's key).
    //  - IndexOffset: the index, BlockCount entries of 16 bytes: uint BlockID, uint reserved, long absolute offset
    //    of the block. It is not encrypted; the writer puts it right after the cipher segment, before the blocks.
    //  - Each block: QCCBlockHeader (32 bytes, Magic = BlockMagic, "QIKB" on disk), then PayloadSize bytes.
    //    The payload is the data compressed with the block's CompressionType (GZIP or None, the file header's
    //    method in every block), then, in an AES256 file, encrypted with the payload key and IV; each block is
    //    encrypted on its own. OriginalSize is the size of the data before both.
    //  - Block IDs: (uint)-1 is the package object (XML of BRIVETORPackage), 1 the project XML (BRIVETORProject),
    //    any other ID the content of the file with that BRIVETORFileInfo.ID.
    /// <summary>
    /// Reads a package file. A file that is not a valid package gives isQCCValid false; nothing else is read then.
    /// </summary>
    public class QCCReader : IDisposable
    {
        internal const int BlockMagic = 0x424B4951;
        internal const int HeaderLen = 32;
        internal const int IndexEntryLen = 16;
        internal const int CypherBlockLen = 72;

        private string path;
        private QCCParameters parameters;
        private Dictionary<uint, (long offset, QCCBlockHeader header)> index = new Dictionary<uint, (long, QCCBlockHeader)>();

        public bool isQCCValid { get; private set; }

        /// <summary>
        /// Opens the package and checks its header, cipher segment, index and block headers. Null parameters
        /// read with the default key.
        /// </summary>
        public QCCReader(string path, QCCParameters p = null)
        {
            this.path = path;
            parameters = p ?? new QCCParameters(true);
            try
            {
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    isQCCValid = Open(file);
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Unable to open package {0}", path);
                isQCCValid = false;
            }
        }

        private bool Open(FileStream file)
        {
            var br = new BinaryReader(file);
            if (file.Length < HeaderLen)
                return false;
            QCCFileHeader header = MemoryMarshal.Read<QCCFileHeader>(br.ReadBytes(HeaderLen));
            if (header.HeaderLen != HeaderLen || !parameters.LoadFileHeader(header))
                return false;
            if (parameters.Encryption == EncryptMethod.AES256)
            {
                if (!LoadCypher(br.ReadBytes(header.CypherLen)))
                    return false;
            }
            else if (parameters.Encryption != EncryptMethod.None)
                return false;

            if (header.IndexOffset < HeaderLen || header.IndexOffset + (long)header.BlockCount * IndexEntryLen > file.Length)
                return false;
            file.Position = header.IndexOffset;
            byte[] entries = br.ReadBytes((int)header.BlockCount * IndexEntryLen);
            for (int i = 0; i < header.BlockCount; i++)
            {
                uint id = BitConverter.ToUInt32(entries, i * IndexEntryLen);
                long offset = BitConverter.ToInt64(entries, i * IndexEntryLen + 8);
                if (offset < HeaderLen || offset + HeaderLen > file.Length)
                    return false;
                file.Position = offset;
                QCCBlockHeader block = MemoryMarshal.Read<QCCBlockHeader>(br.ReadBytes(HeaderLen));
                if (block.Magic != BlockMagic || block.BlockID != id || block.PayloadSize < 0 || offset + HeaderLen + block.PayloadSize > file.Length)
                    return false;
                index[id] = (offset, block);
            }
            return true;
        }

        private bool LoadCypher(byte[] segment)
        {
            if (segment.Length <= 16 || parameters.AES == null)
                return false;
            byte[] plain;
            using (ICryptoTransform decryptor = parameters.AES.CreateDecryptor(parameters.AES.Key, segment.Take(16).ToArray()))
                plain = decryptor.TransformFinalBlock(segment, 16, segment.Length - 16);
            if (plain.Length < CypherBlockLen)
                return false;

            return parameters.LoadCypherBlock(Util.ByteArrayToStructure<QCCCypherBlock>(plain));
        }

        /// <summary>
        /// The decoded data of a block, or null when the package holds no such block.
        /// </summary>
        private Stream OpenBlock(int blockId, out QCCBlockHeader block)
        {
            block = default(QCCBlockHeader);
            if (!isQCCValid || !index.TryGetValue((uint)blockId, out var entry))
                return null;
            block = entry.header;
            Stream stream = new FileSubStream(path, entry.offset + HeaderLen, block.PayloadSize);
            if (parameters.Encryption == EncryptMethod.AES256)
                stream = new CryptoStream(stream, parameters.AES.CreateDecryptor(), CryptoStreamMode.Read);
            if ((CompressMethod)block.CompressionType == CompressMethod.GZIP)
                stream = new GZipStream(stream, CompressionMode.Decompress);
            return stream;
        }

        /// <summary>
        /// Reads a block as XML of T; -1 is the package object. A missing or unreadable block gives null, or
        /// throws when throwOnError is set.
        /// </summary>
        public T ReadObject<T>(int blockId, bool throwOnError = false)
        {
            try
            {
                using (Stream stream = OpenBlock(blockId, out _))
                {
                    if (stream == null)
                        return default(T);
                    using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true }))
                        return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                if (throwOnError)
                    throw;
                Logger.Log(ex, "Unable to read block {0} of {1}", blockId, path);
                return default(T);
            }
        }

        /// <summary>
        /// Writes the data of a block to dest. False when the package holds no such block or the data does not
        /// have its recorded size; errors writing dest are thrown.
        /// </summary>
        public bool ReadToFile(string dest, int fileId)
        {
            using (Stream stream = OpenBlock(fileId, out QCCBlockHeader block))
            {
                if (stream == null)
                    return false;
                using (FileStream output = File.Create(dest))
                {
                    stream.CopyTo(output);
                    return output.Length == block.OriginalSize;
                }
            }
        }

        public void Dispose()
        {
            isQCCValid = false;
        }
    }
}
