/*
 * Captures one file or folder for a package: its source and destination paths, size, attributes,
 * timestamps and install flags. Each constructor copies these from a FileInfo or DirectoryInfo.
 * When the attributes mark a symbolic link, the constructor then calls GetSymlinkTarget as its
 * final step, so the resolved target can override isFolder, Attributes and Filesize. isSymlink has
 * no field of its own and is true exactly when a target was resolved.
 */
using System;
using System.IO;

namespace JaldaTro
{
    /// <summary>
    /// Represents a file with base info on a client presence
    /// </summary>
    public class BRIVETORFileInfo
    {
        public int ID;
        public BRIVETORFileType FileType;
        public string SourcePath;
        public string DestPath;
        public bool isFolder;
        public bool isSymlink
        {
            get
            {
                return symlinkTarget != null;
            }
        }
        public long Filesize;
        public FileAttributes Attributes;
        public DateTime Modified;
        public DateTime Created;

        /// <summary>
        /// These install flags are set only by the nine-argument constructor; the other two
        /// constructors leave them false.
        /// </summary>
        public bool Include;
        public bool DLLRegister;
        public bool AssemblyRegister;
        public bool NoOverwrite;
        public bool NoUninstall;

        // Symlink
        public string symlinkTarget;
        public bool SymlinkOnly;

        public BRIVETORFileInfo()
        { }

        public BRIVETORFileInfo(int id, BRIVETORFileType fileType, FileInfo info, string destPath)
            : this()
        {
            this.ID = id;
            this.FileType = fileType;
            // Tests the Directory bit of the attributes, so a FileInfo that actually points at a
            // folder is recorded as a folder and given size 0 instead of reading Length.
            this.isFolder = (((int)info.Attributes & (int)FileAttributes.Directory) > 0);
            this.Filesize = this.isFolder ? 0 : info.Length;
            this.SourcePath = info.FullName;
            // A null destPath falls back to the bare name, so source C:\in\app.dll gets
            // destination app.dll.
            this.DestPath = destPath ?? info.Name;
            this.Attributes = info.Attributes;
            this.Modified = info.LastWriteTime;
            this.Created = info.CreationTime;

            // This must stay after the field copies, because GetSymlinkTarget overwrites isFolder,
            // Attributes and Filesize, and earlier placement would let those assignments undo it.
            if (Symlink.isSymlink(this.Attributes))
            {
                GetSymlinkTarget(this.SourcePath);
            }
        }

        public BRIVETORFileInfo(int id, BRIVETORFileType fileType, DirectoryInfo info, string destPath)
            : this()
        {
            this.ID = id;
            this.FileType = fileType;
            this.isFolder = true;
            this.Filesize = 0;
            this.SourcePath = info.FullName;
            this.DestPath = destPath ?? info.Name;
            this.Attributes = info.Attributes;
            this.Modified = info.LastWriteTime;
            this.Created = info.CreationTime;

            if (Symlink.isSymlink(this.Attributes))
            {
                GetSymlinkTarget(this.SourcePath);
            }
        }

        public BRIVETORFileInfo(int id, BRIVETORFileType fileType, FileInfo info, string destPath, bool include, bool dllRegister, bool assemblyRegister, bool noOverwrite, bool noUninstall)
            : this()
        {
            this.ID = id;
            this.FileType = fileType;
            // isFolder starts false here regardless of the attributes; only a resolved link target
            // can make it true.
            this.isFolder = false;
            // A link to a directory carries the Directory attribute, and Length throws for it.
            this.Filesize = this.isFolder || info.Attributes.HasFlag(FileAttributes.Directory) ? 0 : info.Length;
            this.SourcePath = info.FullName;
            this.DestPath = destPath ?? info.Name;
            this.Attributes = info.Attributes;
            this.Modified = info.LastWriteTime;
            this.Created = info.CreationTime;
            this.Include = include;
            this.DLLRegister = dllRegister;
            this.AssemblyRegister = assemblyRegister;
            this.NoOverwrite = noOverwrite;
            this.NoUninstall = noUninstall;

            if (Symlink.isSymlink(this.Attributes))
            {
                GetSymlinkTarget(this.SourcePath);
            }
        }

        /// <summary>
        /// If the target cannot be resolved, symlinkTarget stays null, isSymlink reports false, and
        /// every field keeps the value copied from the source entry.
        /// </summary>
        private void GetSymlinkTarget(string path)
        {
            this.symlinkTarget = Symlink.getTargetPath(path, isFolder, true);
            if (this.symlinkTarget != null)
            {
                // This only promotes to folder, never demotes, and it must run before the size
                // line so that a link to a directory ends up with size 0.
                if (!this.isFolder) this.isFolder = System.IO.Directory.Exists(this.symlinkTarget);
                if (this.isFolder) this.Attributes |= System.IO.FileAttributes.Directory;
                // Size becomes the target's length; a link whose target is a folder or no longer
                // exists as a file gets 0.
                this.Filesize = this.isFolder || !System.IO.File.Exists(this.symlinkTarget) ? 0L : new System.IO.FileInfo(this.symlinkTarget).Length;
            }
        }
    }
}
