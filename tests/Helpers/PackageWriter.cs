using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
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
        /// A package as the designer writes it: the files under sourceDir go to the app folder, those under
        /// resourceDir (with the EULA, eula.txt) to the package resources. Settings as for NewPackage.
        /// </summary>
        public static BRIVETORPackage AppPackage(string name, string version, string sourceDir, string resourceDir, params string[] settings)
        {
            var package = NewPackage(name, version, settings);
            foreach (var (key, value) in new[] { ("txtProductID", Guid.NewGuid().ToString()), ("txtFeatureID", Guid.NewGuid().ToString()), ("StartAfterInstall", "optNone"), ("CreateDefaultReg", "False"), ("txtEULAPath", "eula.txt") })
                package.Settings[key] = package.Settings.ItemValue(key) ?? value;
            package.Properties.InstallType = package.Settings.ItemValue("InstallType") ?? Constants.DefaultInstallType;
            package.StopProcesses = new SerializableTable();
            AddFiles(package, "Files", sourceDir).Settings["dropSetDestination"] = "[Default AppFolder]";
            AddFiles(package, "Setup", resourceDir, BRIVETORFileType.Resource).Settings["dropSetDestination"] = "[BRIVETOR Resources]";
            return package;
        }

        /// <summary>
        /// Writes each package named in a catalog in the server stand-in's format (stubs/LimeServer) into
        /// folder: a package of the catalog's component, product and version holding version.txt. Packages
        /// of a Licensed product require a licence. Returns the paths written.
        /// </summary>
        public static List<string> WriteCatalogPackages(string catalogFile, string folder)
        {
            JsonNode catalog = JsonNode.Parse(File.ReadAllText(catalogFile));
            string src = Directory.CreateTempSubdirectory().FullName, res = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(res, "eula.txt"), "EULA");
            Directory.CreateDirectory(folder);
            var files = new List<string>();
            foreach (JsonNode package in catalog["packages"].AsArray())
            {
                JsonNode c = package["componentsV2"][0];
                JsonNode component = catalog["components"].AsArray().First(x => (string)x["id"] == (string)c["componentId"]);
                JsonNode product = catalog["products"].AsArray().FirstOrDefault(x => (string)x["id"] == (string)package["productId"]);
                File.WriteAllText(Path.Combine(src, "version.txt"), (string)c["version"]);
                var p = AppPackage((string)component["name"], (string)c["version"], src, res, "txtProductName", (string)(product ?? component)["name"],
                    "txtProductID", (string)product?["id"] ?? Guid.Empty.ToString(), "txtFeatureID", (string)product?["features"][0]["id"] ?? Guid.Empty.ToString(),
                    "licenseCheckRequired", ((string)product?["productType"] == "Licensed").ToString());
                p.Properties.ComponentID = Guid.Parse((string)c["componentId"]);
                files.Add(Path.Combine(folder, (string)c["files"][0]["filename"]));
                Write(files[files.Count - 1], p, new QCCParameters(true, CompressMethod.GZIP));
            }
            Directory.Delete(src, true);
            Directory.Delete(res, true);
            return files;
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
            File.WriteAllBytes(sfxPath, program.Concat(package).Concat(Util.StructureToByteArray(footer)).ToArray());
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
