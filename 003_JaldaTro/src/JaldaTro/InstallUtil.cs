/*
 * Registers an installed package with the Windows uninstall list. It writes a key under the HKLM
 * Uninstall path in the 64-bit registry view, named after the package's display name. The key
 * holds the name with version, the version, the estimated size, the publisher, the install folder
 * and the command used to uninstall.
 */
using System;
using Microsoft.Win32;

namespace JaldaTro
{
    public static class InstallUtil
    {
        public static void AddUninstallEntry(BRIVETORPackage package, long totalSize, string packageFile, string targetFolder)
        {
            string productId = package.Properties.DisplayName;
            // The key name is the display name alone, so a later install of the same product with
            // another version writes into the same key.
            string uninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + productId;
            RegistryHelper.HKLMwriteValue(uninstallPath, "DisplayName", $"{productId} {package.Properties.Version}", RegView.Registry64);
            RegistryHelper.HKLMwriteValue(uninstallPath, "DisplayVersion", package.Properties.Version, RegView.Registry64);
            // Shifting right by 10 divides the byte count by 1024, so 5,242,880 bytes is stored as
            // 5120, the size in kilobytes.
            RegistryHelper.HKLMwriteValue(uninstallPath, "EstimatedSize", (int)(totalSize >> 10), RegView.Registry64);
            RegistryHelper.HKLMwriteValue(uninstallPath, "Publisher", package.Properties.Company, RegView.Registry64);
            RegistryHelper.HKLMwriteValue(uninstallPath, "InstallLocation", targetFolder, RegView.Registry64);
            // An .exe package uninstalls itself. Any other package file is handed to brivetor.exe.
            if (packageFile.ToLower().EndsWith(".exe"))
                RegistryHelper.HKLMwriteValue(uninstallPath, "UninstallString", $"\"{packageFile}\" uninstall", RegView.Registry64);
            else
                RegistryHelper.HKLMwriteValue(uninstallPath, "UninstallString", $"brivetor.exe uninstall \"{packageFile}\"", RegView.Registry64);
        }
    }
}
