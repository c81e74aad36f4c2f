/// <summary>
/// Callback taking a ReauthStatus, declared alongside the global ReauthStatus enum and the JaldaTro
/// enums for product kinds, platforms, compression, encryption, licensing, install steps,
/// authentication results and message levels.
/// </summary>
public delegate void ReauthenticateCallback(ReauthStatus reauthStatus);
/// <summary>
/// Declared outside any namespace. SuccessfulConnection is the first member, so it is the enum's
/// default value.
/// </summary>
public enum ReauthStatus
{
    SuccessfulConnection,
    ConnectionFailure,
    RequireReauth
}

namespace JaldaTro
{
    public enum ProductType
    {
        Undefined,
        GUIApp,
        ConsoleApp,
        PartialApp,
        Library,
        Assembly,
        Extension,
        Driver,
        Service
    }
    public enum OSArch
    {
        Unsupported,
        X64,
        X86,
        Arm,
        Arm64
    }
    public enum OSType
    {
        Unsupported,
        Windows,
        Linux,
        OSX
    }
    public enum ComponentType
    {
        Core,
        AddOn
    }
    public enum NetVersion
    {
        Net20,
        Net30,
        Net35,
        Net40,
        Net45
    }
    /// <summary>
    /// Listed newest first, so Java8 has the lowest numeric value and numeric order runs opposite
    /// to version order.
    /// </summary>
    public enum JavaVersion
    {
        Java8,
        Java7,
        Java6
    }
    /// <summary>
    /// Members carry explicit values, so reordering them does not change their numbers.
    /// </summary>
    public enum CompressMethod
    {
        None = 0,
        GZIP = 2,
        forceNone = 128,
        forceGZIP = 129
    }
    public enum EncryptMethod
    {
        None,
        AES256,
        RSA
    }
    public enum InstallerOptions
    {
        INSTALL, UNINSTALL, UPGRADE, EXTRACT
    }

    public enum LicenseStatus
    {
        Valid,
        Expired,
        PartExpired            
    }

    public enum LicenseState
    {
        active,
        entitlement,
        deactivated
    }

    /// <summary>
    /// Steps are numbered in declaration order, from Sfx at 0 to Done at 8.
    /// </summary>
    public enum ExecuteStep
    {
        Sfx,
        Prepare,
        Setup,
        Download,
        Extract,
        Install,
        Uninstall,
        PostInstall,
        Done

    }

    public enum AppType
    {
        soloProduct,
        suiteProduct,
        suiteHeader
    }
    public enum AuthStatus
    {
        Success,
        Failed,
        NoConnection,
        LimeServerDown,
        LDAPFailure,
        OauthServerDown
    }

    public enum ProgressMessageType
    {
        None,
        Debug,
        Info,
        Warning,
        Error,
        Fatal,
        Popup
    }
}
