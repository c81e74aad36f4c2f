/*
 * Opens a BRIVETOR package file, reads its package description, and either extracts resource
 * filesets into a fresh cache folder for setup or unpacks every fileset to a folder on disk.
 * LoadPackage drives the setup path in a fixed order: openBRIVETORFile creates the shared static
 * reader, readBRIVETORPackage uses it to fill the static Package, and extractResourceFiles reads
 * file contents through that same reader. Extract is a separate console path with its own reader,
 * and it rejects entries whose paths resolve outside the output folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JaldaTro
{
    //loads and reads a BRIVETORPackage
    public class PackageLoader
    {
        /// <summary>
        /// Shared between the private steps and copied into RuntimeInfo. It is null until
        /// readBRIVETORPackage succeeds.
        /// </summary>
        private static BRIVETORPackage Package;
        /// <summary>
        /// Set by openBRIVETORFile before its validity check, so a BadFile result still leaves the
        /// invalid reader here.
        /// </summary>
        private static QCCReader BRIVETORReader;

        public static ResultCode LoadPackage(RuntimeInfo info, bool extractResources = true)
        {
            Logger.Log("Loading Package: " + info.PackageFile);

            // This check runs after the log call, so a null PackageFile is still logged before
            // InvalidSyntax is returned.
            if (info.PackageFile == null) return ResultCode.InvalidSyntax;
            
            if (!File.Exists(info.PackageFile))
            {
                Logger.LogError("Package not found: {0}", info.PackageFile);
                info.message = "Unable to load the package. Installer package cannot be found.";
                info.messageType = ProgressMessageType.Error;
                return ResultCode.FileNotFound;
            }

            // An earlier load's package and reader are not handed on for this one.
            Package = null;
            BRIVETORReader = null;
            var ret = openBRIVETORFile(info.PackageFile);
            // The read step runs only after a successful open. A read failure leaves info.message
            // untouched; only an open failure sets it.
            if (ret == ResultCode.OK) ret = readBRIVETORPackage();
            else
            {
                info.message = "Unable to open the package. Check logs for details";
                info.messageType = ProgressMessageType.Error;
            }
            // These are copied on failure too, so the caller may get a reader with a null Package.
            info.Package = Package;
            info.BRIVETORReader = BRIVETORReader;

            if (ret == ResultCode.OK)
            {
                // Each load gets its own randomly named folder under the package cache, so
                // repeated loads do not share extracted files.
                info.ResourceFolder = Path.Combine(Constants.BRIVETORPackageCache, "BRIVETOR_" + Path.GetRandomFileName());
                // The first non-Resource fileset is taken as the default. This is null when
                // Filesets is null or every set is a resource set.
                BRIVETORFileset defaultfileset = Package.Filesets?
                    .Where(s => s.SetType != BRIVETORFileType.Resource)?.FirstOrDefault();
                info.TargetFolder = BRIVETORAlias.getTargetFolder(Package, defaultfileset, info.ResourceFolder, ".", true);
                if (extractResources) ret = extractResourceFiles(info);
            }

            return ret;

        }

        private static ResultCode openBRIVETORFile(string path)
        {
            Logger.Log("Checking BRIVETOR package");
            var p = new QCCParameters(true, CompressMethod.GZIP);
            try
            {
                BRIVETORReader = new QCCReader(path, p);
                if (!BRIVETORReader.isQCCValid)
                {
                    Logger.LogError("File is not a valid BRIVETOR package");
                    return ResultCode.BadFile;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception opening BRIVETOR package");
                return ResultCode.ReadError;
            }
            return ResultCode.OK;

        }

        private static ResultCode readBRIVETORPackage()
        {
            Logger.Log("Processing package data");
            try
            {
                Package = BRIVETORReader.ReadObject<BRIVETORPackage>(-1, true);                
                if (Package != null) return ResultCode.OK;
                else return ResultCode.BadFile;
                
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception reading BRIVETORPackage data");
                return ResultCode.ReadError;
            }
        }

        /// <summary>
        /// The result stays OK unless a file read fails or an exception occurs. Files written
        /// before a failure are left on disk.
        /// </summary>
        private static ResultCode extractResourceFiles(RuntimeInfo info)
        {
            Logger.Log("Extracting setup resource files");
            ResultCode ret = ResultCode.OK;
            int filecount = 0;
            try
            {
                foreach (BRIVETORFileset fileset in info.Package.Filesets)
                {
                    string dest = fileset.Settings.ItemValue("dropSetDestination");
                    // A fileset qualifies either by its type or by a dropSetDestination setting of
                    // "[BRIVETOR Resources]".
                    if (fileset.SetType == BRIVETORFileType.Resource || dest == "[BRIVETOR Resources]")
                    {
                        string setfolder = BRIVETORAlias.getTargetFolder(info.Package, fileset, info.ResourceFolder, info.TargetFolder, false);
                        foreach (var file in fileset.Filelist)
                        {
                            string targetdir = FileHelper.safePathCombine(setfolder, file.DestPath);
                            targetdir = FileHelper.NormalizePath(targetdir);
                            // Folder entries carry no content, so only the directory is created.
                            if (file.isFolder)
                            {
                                Directory.CreateDirectory(targetdir);
                                continue;                            
                            }

                            Logger.Log(string.Format("Extracting resource file [{0}]: {1}", file.ID, targetdir));

                            // A failed destination check is only logged, and extraction still
                            // tries the file.
                            if (!FileHelper.CheckFileDestination(targetdir, true, true))                        
                                Logger.LogError("Warning - destination file cannot be overwritten: {0}", targetdir);                        


                            // This uses the static reader, not info.BRIVETORReader, so LoadPackage
                            // must have run first.
                            if (!BRIVETORReader.ReadToFile(targetdir, file.ID))
                            {
                                Logger.LogError("Error extracting file: {0}", targetdir);
                                return ResultCode.WriteError;
                            }
                            filecount++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception extracting resource file");
                return ResultCode.ReadError;
            }

            Logger.Log("{0} files extracted", filecount);
            return ret;
        }


        /// <summary>
        /// Returns OK only if no entry failed. Any skipped or failed entry gives Exception, while
        /// the other entries are still written.
        /// </summary>
        public static ResultCode Extract(string qikfile, string path = null)
        {
            try
            {
                if (!File.Exists(qikfile))
                {
                    Console.WriteLine("File not found");
                    return ResultCode.FileNotFound;
                }

                // With no path given, output goes to a folder named after the package file in the
                // current directory. For example, "setup.qik" gives ".\setup".
                if (string.IsNullOrEmpty(path)) path = Path.GetFileNameWithoutExtension(qikfile);
                path = Path.GetFullPath(path);
                Directory.CreateDirectory(path);
                using (var reader = new QCCReader(qikfile, null))
                {
                    if (!reader.isQCCValid)
                    {
                        Console.WriteLine("This is not a valid BRIVETOR package file");
                        return ResultCode.BadFile;
                    }
                    var package = reader.ReadObject<BRIVETORPackage>(-1, true);
                    if (package == null)
                    {
                        Console.WriteLine("Could not extract Project file");
                        return ResultCode.BadFile;
                    }

                    string qikname = Path.GetFileNameWithoutExtension(qikfile) + ".brivetorProj.xml";
                    // Entry ID 1 is written next to the filesets as "<name>.brivetorProj.xml", and
                    // its return value is not checked.
                    reader.ReadToFile(Path.Combine(path, qikname), 1);

                    int count = 0, errors = 0;
                    long totalsize = 0;
                    var timestart = DateTime.Now;
                    foreach (var fileset in package.Filesets)
                    {                        
                        string target = Path.Combine(path, fileset.Name);

                        foreach (var file in fileset.Filelist)
                        {
                            // The leading backslash is trimmed so that Path.Combine does not treat
                            // DestPath as rooted and drop the fileset folder. This check runs
                            // before the isFolder test, so folder entries are also kept inside the
                            // output path.
                            string filepath = Path.Combine(target, file.DestPath.TrimStart('\\'));
                            if (!IsWithinFolder(path, filepath))
                            {
                                Console.WriteLine($"[ERROR!] {file.Filesize / 1024.00,8:f2} KB - {filepath}");
                                errors++;
                                continue;
                            }
                            if (file.isFolder)
                            {
                                Directory.CreateDirectory(filepath);
                                continue;
                            }

                            Directory.CreateDirectory(Path.GetDirectoryName(filepath));
                            if (reader.ReadToFile(filepath,file.ID))
                            {
                                Console.WriteLine($"[  OK  ] {file.Filesize / 1024.00,8:f2} KB - {filepath}");
                                totalsize += file.Filesize;
                                count++;
                            }
                            else
                            {
                                Console.WriteLine($"[ERROR!] {file.Filesize / 1024.00,8:f2} KB - {filepath}");
                                errors++;
                            }
                        }
                    }
                    // Shifting by 20 truncates to whole MiB. For example, 3,500,000 bytes shows as
                    // 3 MB.
                    Console.WriteLine($"\nExtracted {totalsize>>20} MB in {count} files, {errors} errors. Total time: {(DateTime.Now-timestart).ToString("mm\\:ss")}");
                    return errors == 0 ? ResultCode.OK : ResultCode.Exception;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\nException!\n{ex}");
                return ResultCode.Exception;
            }
        }

        /// <summary>
        /// A separator is appended to both paths before the prefix test. This makes "C:\out" reject
        /// "C:\outside\a": "C:\outside\a\" does not start with "C:\out\". The folder itself still
        /// passes. The comparison ignores case.
        /// </summary>
        private static bool IsWithinFolder(string folder, string candidate)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

    }//class

    [System.Runtime.Serialization.DataContract]
    class PackagePropertiesInfo
    {
        [System.Runtime.Serialization.DataMember]
        public int errorCode { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string errorMessage { get; set; }
        [System.Runtime.Serialization.DataMember]
        public Dictionary<string, string> packageProperties { get; set; }

        public PackagePropertiesInfo(int errorCode, string errorMessage, Dictionary<string, string> packageProperties)
        {
            this.errorCode = errorCode;
            this.errorMessage = errorMessage;
            // The dictionary is copied, so later changes to the caller's dictionary do not reach
            // this object. A null argument makes the Dictionary constructor throw
            // ArgumentNullException.
            this.packageProperties = new Dictionary<string, string>(packageProperties);
        }
    }

}
