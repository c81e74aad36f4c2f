using System;
using System.Runtime.InteropServices;

namespace JaldaTro
{
    // ───────────────────── BRIVETOR Container Components ──────────────────

    /// <summary>
    /// Wrapper wire format of BrivetorConnect Cache (.qcc) files, BrivetorConnect Package (.brivetor-pkg) and BrivetorConnect Installer file (.brivetor-qinst);
    /// QCC and BRIVETOR-PKG file format structure: FileHeader, Index Block, File Block 1 to n 
    /// where n is number of components in the file;
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 32)]
    public struct QCCFileHeader
    {
        /// <summary>
        /// Magic bytes: ASCII “BRIVETOR1” (0x31 // ‘1’, 0x4B // ‘K’, 0x49 // ‘I’, 0x51 // ‘Q’)
        /// </summary>
        [FieldOffset(0)]
        public int Magic;   // ASCII “BRIVETOR1”

        /// <summary>
        /// Wire format version (start at 1)
        /// </summary>
        [FieldOffset(4)]
        public ushort Version;   // wire format version (start at 1)

        /// <summary>
        /// QCC/BRIVETOR-PKG File header length (always :32)
        /// </summary>
        [FieldOffset(6)]
        public ushort HeaderLen;   // =32

        /// <summary>
        /// Cipher data segment length (16 bytes IV + N ciphertext)
        /// </summary>
        [FieldOffset(8)]
        public ushort CypherLen;   // 16 bytes IV + N Cipher text 

        /// <summary>
        /// Encryption type ID
        /// </summary>
        [FieldOffset(10)]
        public byte EncryptionType;   // Encryption Type ID

        /// <summary>
        /// AES Key ID (reserved for key rotation later) * Always 0
        /// </summary>
        [FieldOffset(11)]
        public byte EncryptionKeyID;   // AES Key ID (reserved for key rotation later)* Always 0

        /// <summary>
        /// Encoding Compression/Encoding Algorithm for the entire file (not each block)
        /// </summary>
        [FieldOffset(12)]
        public byte CompressionType;   // Compression Type

        /// <summary>
        /// Reserved 1
        /// </summary>
        [FieldOffset(13)]
        public byte Reserved1;   // Reserved 1

        /// <summary>
        /// Reserved 2
        /// </summary>
        [FieldOffset(14)]
        public ushort Reserved2;   // Reserved 2

        /// <summary>
        /// Absolute offset to the index
        /// </summary>
        [FieldOffset(20)]
        public long IndexOffset;   // Absolute Offset to the Index

        /// <summary>
        /// Reserved 3
        /// </summary>
        [FieldOffset(28)]
        public uint Reserved3;   // Reserved 3


        /// <summary>
        /// Number of blocks up to 4,294,967,295 blocks/components (declared as a uint32);
        /// This is the number of components.
        /// </summary>
        [FieldOffset(16)]
        public uint BlockCount;   // Number of blocks

    }

    /// <summary>
    /// Fixed 32-byte header written before each component block, the same size as the file header.
    /// Its fields fill bytes 0..31 with no gaps: the 4-byte magic, 4-byte block ID, four single
    /// bytes at 8..11, a 4-byte reserved field at 12, and two 8-byte sizes at 16 and 24.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 32)]
    public struct QCCBlockHeader
    {
        /// <summary>
        /// Block Magic bytes ('QIKB' (0x42 / ‘B’), 0x49 / ‘I’, 0x4B / ‘K’, 0x51 / ‘Q’)
        /// </summary>
        [FieldOffset(0)]
        public   int Magic;

        /// <summary>
        /// Block ID
        /// </summary>
        [FieldOffset(4)]
        public  uint BlockID;

        /// <summary>
        /// Component Type (managed, unmaneged, etc)
        /// </summary>
        [FieldOffset(8)]
        public byte PayloadType;

        /// <summary>
        /// Component version
        /// </summary>
        [FieldOffset(9)]
        public byte PayloadVersion;

        /// <summary>
        /// Component Compression Type
        /// </summary>
        [FieldOffset(10)]
        public byte CompressionType;

        /// <summary>
        /// Reserved field
        /// </summary>
        [FieldOffset(11)]
        public byte Reserved1;

        /// <summary>
        /// Reserved field
        /// </summary>
        [FieldOffset(12)]
        public uint Reserved2;

        /// <summary>
        /// Component Payload size 
        /// </summary>
        [FieldOffset(16)]
        public long PayloadSize;

        /// <summary>
        /// Component original size after decompression
        /// </summary>
        [FieldOffset(24)]
        public long OriginalSize;
    }


    // ───────────────────────── Enums ──────────────────────────

    /// <summary>
    /// File type enumeration
    /// </summary>
    public enum BRIVETORFileType
    {
        /// <summary>
        /// Members are numbered from 0 in declaration order, for example Script = 7 and
        /// EmbeddedPackage = 8. Appending keeps existing values, while inserting changes them.
        /// </summary>
        Content = 0, Resource, Icon, EULA, ReleaseNotes, BannerImg, BackgroundImg, Script, EmbeddedPackage
    }

    /// <summary>
    /// Type of BrivetorConnect settings
    /// </summary>
    public enum BRIVETORSettingsType
    {
        /// <summary>
        /// Explicit values keep Machine at 0 and CurrentProfile at 1 even if members are reordered.
        /// </summary>
        Machine = 0,
        CurrentProfile = 1,
    }

    /// <summary>
    /// Members are numbered 0..2 in this order.
    /// </summary>
    public enum RegHive  // enums table to HKLM, HKCU, HKCR
    {
        HKLM,
        HKCU,
        HKCR
    }
    public enum RegKind  // Value type
    {
        /// <summary>
        /// Unknown = 0 is the default value of an uninitialized field of this type.
        /// </summary>
        Unknown = 0,
        DWord,
        QWord,
        Binary,
        String,
        ExpandString,
        MultiString
    }

    public enum RegView
    {
        /// <summary>
        /// Default = 0 is what an unset field of this type holds.
        /// </summary>
        Default = 0,
        Registry32,
        Registry64
    }


    public enum ResultCode
    {
        /// <summary>
        /// Codes without an explicit value count up by one from 0, so inserting a member shifts
        /// every later implicit code up to Error = 198. The divider comments mark the running
        /// values, such as FileNotFound = 2 and SecurityError = 7.
        /// </summary>
        OK = 0,
        RebootRequired,

        //---------------------> 2
        FileNotFound,

        //---------------------> 3
        BadFile,

        //---------------------> 4
        BadProject,

        //---------------------> 5
        ReadError,
        /// <summary>
        /// WriteError is 6.
        /// </summary>
        WriteError,

        //---------------------> 7
        SecurityError,

        //---------------------> 8
        IOError,

        //---------------------> 9
        LowDiskSpace,

        //---------------------> 10
        OSRequirementError,
        /// <summary>
        /// UserRoleError is 11, RegImportError 12 and RegWriteError 13.
        /// </summary>
        UserRoleError,
        RegImportError,
        RegWriteError,

        //---------------------> 14
        ScriptRunError,
        InvalidURL,
        NotAnAssembly,
        ErrorInRegisteringDLL,

        //---------------------> 18
        PermissionError,
        /// <summary>
        /// InstallationError is 19. The run continues to ErrorInstallingRequiredComponents at 35.
        /// </summary>
        InstallationError,
        WrongVersion,
        BadInput,
        DependencyError,
        UninstallationError,
        ErrorInInstallingEmbeddedPackages,
        ErrorInUninstallingEmbeddedPackages,
        FrameworkInstallationError,
        DowngradeError,
        ComponentTypeMissing,
        TalvavanImageCheckFail,
        UnableToFindRegAsm,
        ErrorInRegisteringAssembly,
        EnvVarError,
        BRIVETORRegistryCorrupted,
        CannotUninstallSharedComponent,
        ErrorInstallingRequiredComponents,

        //---------------------> 36
        CannotUninstallIncompatibleComponent,
        /// <summary>
        /// ErrorUninstallingRequiredComponents is 37. The run continues to
        /// ConditionEvaluationFailed at 45.
        /// </summary>
        ErrorUninstallingRequiredComponents,
        FileInUse,
        ErrorInUnregisteringAssembly,
        ErrorInUnregisteringDLL,
        ErrorProcessingComponents,
        ErrorCheckingComponents,
        ErrorInstallingComponents,
        RequiredFrameworkMissing,
        ConditionEvaluationFailed,

        //---------------------> 46
        UnknownComponent,
        /// <summary>
        /// PreInstallProcessNotClosedError is 47 and ErrorCopyingPackage 48.
        /// </summary>
        PreInstallProcessNotClosedError,
        ErrorCopyingPackage,

        //---------------------> 49
        UnableToEmbedComponents,
        /// <summary>
        /// ExtractError is 50, counting up to UnableToBuildInstaller at 57.
        /// </summary>
        ExtractError,
        InvalidDependency,
        GetAddOnFailed,
        GetDependencyFailed,
        GetFrameworkDependencyFail,
        ConfigUpdateError,
        PublishError,
        UnableToBuildInstaller,
        ComponentInUse = 58, // a reboot is needed because a component is in use

        // Unexpected and rare errors at the end (0: OK)

        Error = 198, // functional error

        /// <summary>
        /// Implicit numbering continues from Error = 198, so Exception is 199, NoConnection 200,
        /// LoginFail 201, DownloadError 202 and CatalogError 203.
        /// </summary>
        Exception,  // most likely a programming (Software) error // Error 199

        NoConnection,

        LoginFail,
        
        DownloadError,
        
        CatalogError,

        /// <summary>
        /// Explicit values restart the count at each assignment. NotInstalled is 210,
        /// AlreadyInstalled 211 and NewVersionAvailable 212.
        /// </summary>
        NotInstalled =210,

        AlreadyInstalled,

        NewVersionAvailable,
        
        Unknown = 214,

        /// <summary>
        /// LicenseExpired, LicenseDeactivated and LicenseNotFound follow as 221, 222 and 223.
        /// </summary>
        LicenceError = 220,

        LicenseExpired,

        LicenseDeactivated,

        LicenseNotFound,

        /// <summary>
        /// NotImplemented follows as 253, and InvalidSyntax is then set to 254 explicitly, so the
        /// two never collide.
        /// </summary>
        ServiceUnavailable = 252,

        NotImplemented,

        //---------------------> Outside

        InvalidSyntax = 254,
    }


    public enum TargetArch
    {
        Undefined, x86, x64, AnyCPU
    };

    public enum UIMode
    {
        /// <summary>
        /// Numeric values are fixed explicitly, so reordering these members does not change them.
        /// </summary>
        Hidden = 0,
        Minimal = 1,  // no GUI
        Interactive = 2, // dialogs and UI
        Reduced = 3 // Minimal + interactions
    }

    public enum UIReply
    {
        OK, Abort, Retry, Button
    }

    public enum UIStep
    {
        /// <summary>
        /// Steps are numbered 0..11 in this order. Initialize is 0, Execute 8 and Cancelled 11.
        /// </summary>
        Initialize, Open, CacheCopy, Splash, EULA, Options, Components,  Check, Execute, Finished, Error, Cancelled
    }

    public enum UpdateLevel
    {
        /// <summary>
        /// Values run from 0 to 4 in this order. The catalog copy of this enum repeats the same
        /// order, so the numbers match between the two.
        /// </summary>
        OPTIONAL,
        NORMAL,
        IMPORTANT,
        CRITICAL,
        IDLE
    }

    /// <summary>
    /// Progress callback. A percent of -1 is the default when a call carries no progress value, and
    /// the message defaults to null. The UIReply it returns lets the receiver answer the step.
    /// </summary>
    public delegate UIReply UpdateResult(RuntimeInfo runInfo, ExecuteStep step, int percent = -1, string message = null, ProgressMessageType msgType = ProgressMessageType.Debug);

    public enum UpdateSchedule
    {
        Anytime, Overnight, Weekend
    }

    public enum VCVersion
    {
        VC2010, VC2012, VC2013, VC2014, VC2015, VC2017
    }

    public enum X86RedirectMode
    {
        Auto, x86, x64
    }

    namespace BRIVETORCatalogV2
    {
        /// <summary>
        /// This namespace repeats several outer enums with the same member order, so a value cast
        /// across the two types keeps its meaning only while both lists stay in the same order.
        /// </summary>
        public enum InstallType
        {
            ExtractOnly, Install
        }

        public enum TargetArch
        {
            Undefined, x86, x64, AnyCPU
        };

        public enum TargetOS
        {
            Undefined,  
            Multiple,  // variety
            Windows,   // windows
            OSX,       // osx
            Android,   // android
            Linux,     // linux
            RedHat,    // redhat
            Debian,    // debian
            Slackware  // slackware
        }

        public enum UpdateLevel { OPTIONAL, NORMAL, IMPORTANT, CRITICAL, IDLE }

        public enum UpdateSchedule { Anytime, Overnight, Weekend }
    }

}
