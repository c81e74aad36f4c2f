using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using JaldaTro;
using Talvavan.BRIVETOR;

namespace Tests
{
    /// <summary>
    /// Test helper: writes packages in the format QCCReader reads (the layout is described at the top of
    /// QCCReader.cs), and self-extracting packages.
    /// </summary>
    public static class PackageWriter
    {
        /// <summary>
        /// A Core package for this OS named name (display, product and component name), with the given
        /// settings as key, value pairs (e.g. "licenseCheckRequired", "True").
        /// </summary>
        public static BRIVETORPackage NewPackage(string name, string version = "1.0.0.0", params string[] settings)
        {
            var package = new BRIVETORPackage { Name = name };
            package.Properties.DisplayName = name;
            package.Properties.Version = version;
            package.Properties.ComponentID = Guid.NewGuid();
            package.Properties.ComponentType = "Core";
            package.Properties.TargetOS = OperatingSystem.IsWindows() ? OSType.Windows : OSType.Linux;
            package.Properties.TargetArch = TargetArch.x64;
            package.Settings["txtProductName"] = package.Settings["txtComponentName"] = name;
            for (int i = 0; i + 1 < settings.Length; i += 2)
                package.Settings[settings[i]] = settings[i + 1];
            return package;
        }

        /// <summary>
        /// Adds a fileset with every file and folder under sourceDir, at the same relative paths. File IDs go on
        /// from the package's highest, starting at 2 (block 1 is the project).
        /// </summary>
        public static BRIVETORFileset AddFiles(BRIVETORPackage package, string setName, string sourceDir, BRIVETORFileType type = BRIVETORFileType.Content)
        {
            var set = new BRIVETORFileset(setName, type);
            int id = package.Filesets.SelectMany(s => s.Filelist).Select(f => f.ID).DefaultIfEmpty(1).Max();
            foreach (string entry in Directory.EnumerateFileSystemEntries(sourceDir, "*", SearchOption.AllDirectories).OrderBy(e => e))
            {
                string dest = Path.GetRelativePath(sourceDir, entry);
                set.Filelist.Add(Directory.Exists(entry) ? new BRIVETORFileInfo(++id, type, new DirectoryInfo(entry), dest) : new BRIVETORFileInfo(++id, type, new FileInfo(entry), dest));
            }
            package.Filesets.Add(set);
            return set;
        }

        /// <summary>
        /// Writes the package to path: the package object, the project and the content of each file from its
        /// SourcePath. Null parameters write it plain; QCCParameters(compression) compresses,
        /// QCCParameters(true|false, compression) encrypts with the default or a random key.
        /// </summary>
        public static void Write(string path, BRIVETORPackage package, QCCParameters p = null)
        {
            p = p ?? new QCCParameters(CompressMethod.None);
            var project = new BRIVETORProject { Name = package.Name };
            project.BRIVETORPackages.Add(package);
            var blocks = new List<(uint id, byte[] data)> { (uint.MaxValue, XmlBytes(package, path)), (1, XmlBytes(project, path)) };
            foreach (var file in package.Filesets.SelectMany(s => s.Filelist).Where(f => !f.isFolder && !f.SymlinkOnly))
                blocks.Add(((uint)file.ID, File.ReadAllBytes(file.SourcePath)));

            bool aes = p.Encryption == EncryptMethod.AES256;
            byte[] iv = RandomNumberGenerator.GetBytes(16), cypher = new byte[0];
            if (aes)
            {
                // Cipher segment: an IV, then the cypher block (payload IV; key length 0 keeps the reader's key).
                byte[] block = new byte[QCCReader.CypherBlockLen];
                BitConverter.GetBytes(QCCParameters.QCCMagic).CopyTo(block, 0);
                block[5] = 16;
                block[6] = (byte)(p.isDefaultKey ? 1 : 0);
                iv.CopyTo(block, 40);
                byte[] segmentIV = RandomNumberGenerator.GetBytes(16);
                cypher = segmentIV.Concat(Encode(block, CompressMethod.None, p.AES.Key, segmentIV)).ToArray();
            }
            var header = new QCCFileHeader
            {
                Magic = QCCParameters.QCCMagic, Version = QCCParameters.QCCVersion, HeaderLen = QCCReader.HeaderLen,
                CypherLen = (ushort)cypher.Length, EncryptionType = (byte)p.Encryption, CompressionType = (byte)p.Compression,
                BlockCount = (uint)blocks.Count, IndexOffset = QCCReader.HeaderLen + cypher.Length
            };
            var payloads = blocks.Select(b => Encode(b.data, p.Compression, aes ? p.AES.Key : null, iv)).ToList();

            using (var bw = new BinaryWriter(File.Create(path)))
            {
                bw.Write(Bytes(header));
                bw.Write(cypher);
                long offset = header.IndexOffset + blocks.Count * QCCReader.IndexEntryLen;
                for (int i = 0; i < blocks.Count; i++)
                {
                    bw.Write(blocks[i].id);
                    bw.Write(0u);
                    bw.Write(offset);
                    offset += QCCReader.HeaderLen + payloads[i].Length;
                }
                for (int i = 0; i < blocks.Count; i++)
                {
                    bw.Write(Bytes(new QCCBlockHeader
                    {
                        Magic = QCCReader.BlockMagic, BlockID = blocks[i].id, CompressionType = (byte)p.Compression,
                        PayloadSize = payloads[i].Length, OriginalSize = blocks[i].data.Length
                    }));
                    bw.Write(payloads[i]);
                }
            }
        }

        /// <summary>
        /// Writes a self-extracting package: the program, the package, then the SfxFooter.
        /// </summary>
        public static void WriteSfx(string sfxPath, string programPath, string packagePath)
        {
            byte[] program = File.ReadAllBytes(programPath), package = File.ReadAllBytes(packagePath);
            var footer = new SfxFooter { Magic = 0x21584653324B4951UL, Version = 1, PayloadOffset = program.Length, PayloadLength = package.Length, padding = new byte[32] };
            byte[] bytes = new byte[Sfx.FooterLen];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Marshal.StructureToPtr(footer, handle.AddrOfPinnedObject(), false);
            handle.Free();
            File.WriteAllBytes(sfxPath, program.Concat(package).Concat(bytes).ToArray());
        }

        // Through the project's XML helper, by way of a scratch file beside the package.
        private static byte[] XmlBytes<T>(T obj, string path)
        {
            string xml = path + ".xml";
            XML.SaveObject(xml, obj);
            byte[] bytes = File.ReadAllBytes(xml);
            File.Delete(xml);
            return bytes;
        }

        private static byte[] Encode(byte[] data, CompressMethod compression, byte[] key, byte[] iv)
        {
            var ms = new MemoryStream();
            Stream stream = ms;
            if (key != null)
                stream = new CryptoStreamFixed(stream, Aes.Create().CreateEncryptor(key, iv), CryptoStreamMode.Write);
            if (compression == CompressMethod.GZIP)
                stream = new GZipStream(stream, CompressionLevel.Fastest);
            stream.Write(data);
            stream.Dispose();
            return ms.ToArray();
        }

        private static byte[] Bytes<T>(T value) where T : struct
        {
            return MemoryMarshal.AsBytes(new[] { value }.AsSpan()).ToArray();
        }
    }
}
