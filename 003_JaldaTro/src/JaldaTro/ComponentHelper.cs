/*
 * Reads, writes and deletes installed-component records in the QIKdb store. Every method opens its
 * own QIKdb (readOnly: false) in a using block, so no connection is shared between calls. Lookups
 * treat a record without a ComponentName as not installed. Read failures are logged and come back
 * as null, and write failures as false. CreateComponent builds a BRIVETORComponent from a
 * RuntimeInfo without saving it, merging in earlier installations from the stored record.
 * RemoveComponent drops the installation that matches the package version and target folder, then
 * either re-saves the record or deletes it when no installations remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldaTro
{
    public static class ComponentHelper
    {

        /// <summary>
        /// Returns true only when GetInstalledComponent yields a record. The out value is null
        /// otherwise, including when the database threw.
        /// </summary>
        public static bool isComponentInstalled(string id, out BRIVETORComponent component)
        {
            component = GetInstalledComponent(id);
            return component != null;
        }

        /// <summary>
        /// Returns null, not an empty list, when the database throws, so callers must check for it.
        /// Records with a null or empty ComponentName are left out.
        /// </summary>
        public static List<BRIVETORComponent> GetInstalledComponents()
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false))
                {
                    return brivetorDb.GetComponents().Where(c => !string.IsNullOrEmpty(c.ComponentName)).ToList();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception reading installed component list");
            }

            return null;
        }
        /// <summary>
        /// A record with a null ComponentName counts as absent. Unlike GetInstalledComponents, a
        /// record with an empty but non-null name is still returned here.
        /// </summary>
        public static BRIVETORComponent GetInstalledComponent(string ComponentID)
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false))
                {
                    var component = brivetorDb.GetComponent(ComponentID);
                    return component?.ComponentName != null ? component : null;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception reading component " + ComponentID);
            }

            return null;
        }

        public static List<string> GetInstalledComponentIDs()
        {
            // GetInstalledComponents returns null after a database failure, which gives an empty list.
            return GetInstalledComponents()?.Select(c => c.ComponentID.ToString()).ToList() ?? new List<string>();
        }
        /// <summary>
        /// The match ignores case because productID is lowered once and both stored values are
        /// lowered before comparing. For example, "Suite" matches a Core component whose
        /// ProductName is "suite", or whose ProductID GUID text equals it. If productID is null,
        /// pid is null and can equal a null ProductName. The first match wins, and null is returned
        /// when nothing matches or the read fails.
        /// </summary>
        public static BRIVETORComponent GetInstalledProductCoreComponent(string productID)
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false))
                {
                    string pid = productID?.ToLower();

                    return brivetorDb.GetComponents().Where(c => c.ComponentTypeEnum == ComponentType.Core &&
                        (c.ProductID.ToString().ToLower() == pid || c.ProductName?.ToLower() == pid)).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception reading component " + productID);
            }

            return null;
        }

        /// <summary>
        /// The outcome is reported only through the log: a warning when QIKdb returns false, or the
        /// exception. Nothing is returned to the caller.
        /// </summary>
        public static void DeleteComponent(string componentID)
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false))
                {
                    if (brivetorDb.DeleteComponent(componentID))
                    {
                        Logger.LogDebug("Deleted component entry for {0}", componentID);
                    }
                    else
                    {
                        Logger.LogWarning("Failed to delete component entry for {0}", componentID);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "DeleteComponent");
            }
        }
        /// <summary>
        /// Gives null when the component is not installed or its lookup failed.
        /// </summary>
        public static string GetComponentFolder(string component)
        {
            return GetInstalledComponent(component)?.InstallLocation;
        }

        /// <summary>
        /// Records the link in both directions through one QIKdb: the primary lists the required
        /// component as a requirement, and the required one lists the primary as a dependency. The
        /// primary is saved first. If its save fails, the &amp;&amp; skips the second save. If only
        /// the second save fails, the primary has already been written while the method still
        /// returns false.
        /// </summary>
        public static bool AddReference(string componentID, string requiredComponentID)
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false))
                {
                    BRIVETORComponent primaryComponent = brivetorDb.GetComponent(componentID);
                    BRIVETORComponent requiredComponent = brivetorDb.GetComponent(requiredComponentID);

                    if (primaryComponent != null && requiredComponent != null)
                    {
                        primaryComponent.AddRequirement(requiredComponent.ComponentID);
                        requiredComponent.AddDependency(primaryComponent.ComponentID);

                        if (brivetorDb.SaveComponent(primaryComponent) && brivetorDb.SaveComponent(requiredComponent))
                        {
                            return true;
                        }
                        else
                        {
                            Logger.LogError("AddReference: failed to write component - " + componentID + " / " + requiredComponentID);
                        }

                    }
                    else
                    {
                        Logger.LogError("AddReference: components missing from DB, cannot add reference - " + componentID + " / " + requiredComponentID);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception cross-referencing components " + componentID + " and " + requiredComponentID);
            }

            return false;
        }

        /// <summary>
        /// The error line is reached only when QIKdb reports false, because a true result returns
        /// from inside the using block. Exceptions are logged separately, and both paths return
        /// false.
        /// </summary>
        public static bool SaveComponent(BRIVETORComponent component)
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
        /// Builds the record in memory only; the caller has to save it. Nothing here catches errors
        /// from bad package data. Convert.ToBoolean throws on text other than true/false,
        /// Enum.Parse throws on an unknown ComponentType, and new Guid throws on a malformed
        /// product or feature id.
        /// </summary>
        public static BRIVETORComponent CreateComponent(RuntimeInfo info)
        {
            var isSharedComponent = Convert.ToBoolean(info.Package.Settings.ItemValue("chkBoxSharedComponent"));

            // A package without BuildDate falls back to DateTime.MinValue, so PublishedDate
            // becomes "0001-01-01 00:00:00".
            var dateFromPackage = (info.Package.Properties.BuildDate == null) ? DateTime.MinValue : info.Package.Properties.BuildDate.Value;
            // Read before the new record is built. It is used only to carry over installations in
            // the multiple-install branch.
            var existingComponent = GetInstalledComponent(info.Package.Properties.ComponentID.ToString());
            var componentMetaData = new BRIVETORComponent
            {
                InstallationDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Description = info.Package.Settings.ItemValue("txtComponentDescription"),
                Icon = info.binaries.Count > 0 ? info.binaries[0] : "",
                Name = info.Package.Properties.DisplayName,
                Version = info.Package.Properties.Version,
                PublishedDate = dateFromPackage.ToString("yyyy-MM-dd HH:mm:ss"),
                Publisher = info.Package.Properties.Company,
                Size = info.Package.Settings.ItemValue("SpaceRequired"),
                GUID = info.Package.GUID,
                Subtitle = info.Package.Properties.Subtitle,
                packageFile = info.PackageFile,
                InstallLocation = (info.TargetFolder),
                ComponentName = info.Package.Settings.ItemValue("txtComponentName"),
                ComponentID = info.Package.Properties.ComponentID,
                MultipleVersions = (info.isMultifolder) ? 1 : 0,
                InstallLocationRoot = info.MultiInstallDir,
                MultipleInstall = "0",
                ComponentTypeEnum = (ComponentType)Enum.Parse(typeof(ComponentType),
                    info.Package.Properties.ComponentType)
            };

            // A null package or settings value defaults to "False". The new installation is added
            // first, so it heads the list, and earlier entries follow it.
            if (Convert.ToBoolean(info.Package?.Settings?.ItemValue("chkEnableMultipleInstall") ?? "False"))
            {
                componentMetaData.MultipleInstall = "1";
                componentMetaData.Installations = new List<Installation>();

                var install = new Installation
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
                        // Keeps an earlier entry unless both version and location are equal. For
                        // example, existing 1.0 at C:\A with new 2.0 at C:\A keeps 1.0, but
                        // existing 2.0 at C:\A is replaced by the new entry.
                        if (inst.Version != install.Version || inst.InstallLocation != install.InstallLocation)
                        {
                            componentMetaData.Installations.Add(inst);
                        }
                    }
                }
            }

            // Shared components get no product or feature ids or names; those fields keep their
            // defaults.
            if (!isSharedComponent)
            {
                componentMetaData.ProductID = new Guid(info.Package.Settings.ItemValue("txtProductID"));
                componentMetaData.FeatureID = new Guid(info.Package.Settings.ItemValue("txtFeatureID"));
                componentMetaData.ProductName = info.Package.Settings.ItemValue("txtProductName");
                componentMetaData.FeatureName = info.Package.Settings.ItemValue("txtFeatureName");
            }

            return componentMetaData;

        }

        /// <summary>
        /// True only when productName is non-empty, featureName contains "Core" case-sensitively,
        /// and componentType equals Constants.CoreComponentType. For example, ("Suite", "Core
        /// Tools", core type) gives true, while a featureName of "core tools" gives false.
        /// </summary>
        public static bool IsStandAloneCoreComponent(string productName, string featureName, string componentType)
        {
            var prodName = productName ?? string.Empty;
            var featName = featureName ?? string.Empty;
            var compType = componentType ?? string.Empty;

            return (prodName != string.Empty && featName.Contains("Core") && componentType == Constants.CoreComponentType);
        }

        /// <summary>
        /// Does nothing when the component is not stored or has no installation list.
        /// </summary>
        public static void RemoveComponent(RuntimeInfo info)
        {
            BRIVETORComponent exist_component = GetInstalledComponent(info.Package.Properties.ComponentID.ToString());

            if (exist_component == null || exist_component.Installations == null)
            {
                return;
            }

            // Uses exact string equality on version and folder, so a path that differs in letter
            // case or a trailing separator finds nothing, and no change is made.
            Installation exist_install = exist_component.Installations.FirstOrDefault(i => i.Version == info.Package?.Properties?.Version && i.InstallLocation == info.TargetFolder);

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
                    DeleteComponent(exist_component.ComponentID.ToString());
                }
            }

        }

    }
}
