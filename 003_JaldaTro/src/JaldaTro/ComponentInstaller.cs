namespace JaldaTro
{
    /// <summary>
    /// Installs or removes one component package without UI, as the program's install and
    /// uninstall commands do: a self-extracting package is extracted first, the package is loaded,
    /// then the installer or the uninstaller runs on it.
    /// </summary>
    public static class ComponentInstaller
    {
        public static ResultCode AddOrRemove(string packagePath, bool add)
        {
            RuntimeInfo info = new RuntimeInfo()
            {
                PackageFile = packagePath,
                Command = add ? "install" : "uninstall",
                GUIMode = UIMode.Hidden,
                isSfx = BRIVETORHelper.isBRIVETORFileSfx(packagePath)
            };

            ResultCode result = info.isSfx ? SelfExtract.Extract(info) : ResultCode.OK;
            if (result == ResultCode.OK)
                result = PackageLoader.LoadPackage(info);
            if (result != ResultCode.OK)
            {
                Logger.LogError("Cannot open package {0}: {1}", packagePath, result);
                return result;
            }

            return add ? PackageInstaller.InstallPackage(info) : PackageUninstaller.UninstallPackage(info);
        }
    }
}
