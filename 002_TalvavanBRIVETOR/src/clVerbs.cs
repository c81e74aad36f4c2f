namespace Talvavan.BRIVETOR
{
    /// <summary>
    /// The verbs of the command line; CmdLine.ParseArgs matches a word to a name here, ignoring case.
    /// </summary>
    public enum clVerbs
    {
        None,
        Help, Version, Install, Uninstall, Extract, Start, Info, Fetch, Upgrade, Repair, Check,
        Login, Logout, License, Cleanup, CleanPackages,
        Service, Sysprep, SvcInstall, SvcUpgrade, SvcUninstall, SvcStart, SvcStop, SvcStatus,
        GetPostInstallUpdates, GetAddOns, GetDependencies, GetPreinstallChecks,
        GetCustomEULA, GetReleaseNotes, GetTargetDirectory, GetPackageProperties, IsCustomPathRequired
    }
}
