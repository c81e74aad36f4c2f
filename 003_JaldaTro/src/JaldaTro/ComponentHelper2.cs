/*
 * Runs the same read, save, delete, remove and create steps as ComponentHelper, but for
 * BRIVETORComponent2 records, using QIKdb.GetComponent2 and the overloads of SaveComponent and
 * DeleteComponent that take the record itself. Each method opens its own QIKdb. Reads return null
 * and writes return false after logging any exception. CreateComponent always sets MultipleInstall
 * to "1" and always builds an installation list, whatever chkEnableMultipleInstall says. Install
 * location, version and dates are set only on the Installation2 entries, not on the record itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldaTro
{
    /// <summary>
    /// Variant of ComponentHelper using BRIVETORComponent2 records, which always keep a list of
    /// installations.
    /// </summary>
    public static class ComponentHelper2
    {
        /// <summary>
        /// A stored record with a null ComponentName is reported as not installed. An exception is
        /// logged and gives null.
        /// </summary>
        public static BRIVETORComponent2 GetInstalledComponent(string ComponentID)
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false))
                {
                    var component = brivetorDb.GetComponent2(ComponentID);
                    return component?.ComponentName != null ? component : null;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception reading component " + ComponentID);
            }

            return null;
        }
        /// <summary>
        /// Passes the whole record to QIKdb rather than an id string. The result is only logged, as
        /// a debug line on success or a warning on false.
        /// </summary>
        public static void DeleteComponent(BRIVETORComponent2 component)
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false))
                {
                    if (brivetorDb.DeleteComponent(component))
                    {
                        Logger.LogDebug("Deleted component entry for {0}", component.ComponentID.ToString());
                    }
                    else
                    {
                        Logger.LogWarning("Failed to delete component entry for {0}", component.ComponentID.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "DeleteComponent");
            }
        }

        /// <summary>
        /// The error line runs only when QIKdb reports false; true returns from inside the using
        /// block.
        /// </summary>
        public static bool SaveComponent(BRIVETORComponent2 component)
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false))
                {
                    if (brivetorDb.SaveComponent(component))
                    {
                        return true;
                    }
                }

                Logger.LogError(string.Format("SaveComponent: failed to write component {0}", component.ComponentID));
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "SaveComponent");
            }

            return false;
        }

        /// <summary>
        /// Finds the stored record, drops the installation matching the package version and target
        /// folder by exact string equality, then saves the rest or deletes the record.
        /// </summary>
        public static void RemoveComponent(RuntimeInfo info)
        {
            BRIVETORComponent2 exist_component = GetInstalledComponent(info.Package.Properties.ComponentID.ToString());

            if (exist_component == null || exist_component.Installations == null)
            {
                return;
            }

            Installation2 exist_install = exist_component.Installations.FirstOrDefault(i => i.Version == info.Package?.Properties?.Version && i.InstallLocation == info.TargetFolder);

            if (exist_install != null)
            {
                exist_component.Installations.Remove(exist_install);

                //If there are remaining installations, re-save the component to the db
                if (exist_component.Installations.Count() > 0)
                {
                    SaveComponent(exist_component);
                }
                else
                {
                    DeleteComponent(exist_component);
                }
            }

        }

        /// <summary>
        /// Builds but does not save. Enum.Parse, Convert.ToBoolean and new Guid throw on malformed
        /// package values, and this method does not catch those errors.
        /// </summary>
        public static BRIVETORComponent2 CreateComponent(RuntimeInfo info)
        {
            var isSharedComponent = Convert.ToBoolean(info.Package.Settings.ItemValue("chkBoxSharedComponent"));

            var dateFromPackage = (info.Package.Properties.BuildDate == null) ? DateTime.MinValue : info.Package.Properties.BuildDate.Value;
            var existingComponent = GetInstalledComponent(info.Package.Properties.ComponentID.ToString());
            var componentMetaData = new BRIVETORComponent2
            {
                Description = info.Package.Settings.ItemValue("txtComponentDescription"),
                Name = info.Package.Properties.DisplayName,
                Publisher = info.Package.Properties.Company,
                Subtitle = info.Package.Properties.Subtitle,
                ComponentName = info.Package.Settings.ItemValue("txtComponentName"),
                ComponentID = info.Package.Properties.ComponentID,
                ComponentTypeEnum = (ComponentType)Enum.Parse(typeof(ComponentType), info.Package.Properties.ComponentType),
                MultipleInstall = "1",
                Installations = new List<Installation2>()
            };

                // The new installation goes first in the list, and a missing configPath is stored
                // as an empty string.
                var install = new Installation2
                {
                    GUID = info.Package.GUID,
                    Version = info.Package.Properties.Version,
                    InstallLocation = info.TargetFolder,
                    InstallLocationRoot = info.MultiInstallDir,
                    packageFile = info.PackageFile,
                    PublishedDate = dateFromPackage,
                    InstallationDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    SpaceReq = info.Package.Settings.ItemValue("SpaceRequired"),
                    InstallConfig = info.configPath ?? ""
                };

                componentMetaData.Installations.Add(install);

                //For the current component, we want to make sure that all previous installs that do not share the same
                //version or installlocation are carried over.
                //This helps to find other installations
                if (existingComponent != null && existingComponent.Installations != null)
                {
                    foreach (var inst in existingComponent.Installations)
                    {
                        // An earlier entry survives unless both version and location match the new
                        // one. For example, 1.0 at C:\A survives a new 2.0 at C:\A.
                        if (inst.Version != install.Version || inst.InstallLocation != install.InstallLocation)
                        {
                            componentMetaData.Installations.Add(inst);
                        }
                    }
                }

            
            // Shared components leave the product and feature ids and names unset.
            if (!isSharedComponent)
            {
                componentMetaData.ProductID = new Guid(info.Package.Settings.ItemValue("txtProductID"));
                componentMetaData.FeatureID = new Guid(info.Package.Settings.ItemValue("txtFeatureID"));
                componentMetaData.ProductName = info.Package.Settings.ItemValue("txtProductName");
                componentMetaData.FeatureName = info.Package.Settings.ItemValue("txtFeatureName");
            }

            return componentMetaData;

        }

    }
}
