/*
 * Loads, saves and deletes three settings scopes: per user, keyed by OSEnvironment.UserName, the
 * current profile, and the machine. Every method opens its own QIKdb (readOnly: false) inside a
 * using block. Getters return null and save or delete methods return false after logging any
 * exception. A null from a getter therefore does not tell a database exception apart from a null
 * that QIKdb itself returned.
 */
using System;

namespace JaldaTro
{
    public static class SettingsHelper
    {
        /// <summary>
        /// Keyed by the current OS user name, so only the calling user's record is read.
        /// </summary>
        public static BRIVETORUserSettings? GetUserSettings()
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false)) {
                    return brivetorDb.GetUserSettings(OSEnvironment.UserName);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception reading User settings for {user}");
            }

            return null;
        }

        /// <summary>
        /// Reads the CurrentProfile scope. An exception is logged and gives null.
        /// </summary>
        public static BRIVETORSettings? GetProfileSettings()
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false)) {
                    return brivetorDb.GetSettings(BRIVETORSettingsType.CurrentProfile);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception reading Profile settings");
            }

            return null;
        }

        /// <summary>
        /// Reads the machine-wide scope, with the same null-on-exception result.
        /// </summary>
        public static BRIVETORSettings? GetMachineSettings()
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false)) {
                    return brivetorDb.GetSettings(BRIVETORSettingsType.Machine);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception reading Machine settings");
            }
            return null;
        }


        /// <summary>
        /// True only when QIKdb reports success. Unlike ComponentHelper.SaveComponent, a false
        /// result from the database is not logged.
        /// </summary>
        public static bool SaveUserSettings(BRIVETORUserSettings settings)
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false)) {
                    if (brivetorDb.SaveUserSettings(OSEnvironment.UserName, settings))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception saving User settings for {user}");
            }

            return false;
        }

        /// <summary>
        /// Writes to the CurrentProfile scope. A false from QIKdb and an exception both end in
        /// false.
        /// </summary>
        public static bool SaveProfileSettings(BRIVETORSettings settings)
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false)) {
                    if (brivetorDb.SaveSettings(settings, BRIVETORSettingsType.CurrentProfile))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception saving Profile settings");
            }

            return false;
        }

        /// <summary>
        /// Writes to the machine scope, following the same rules as the profile save.
        /// </summary>
        public static bool SaveMachineSettings(BRIVETORSettings settings)
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false)) {
                    if (brivetorDb.SaveSettings(settings, BRIVETORSettingsType.Machine))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception saving Machine settings");
            }
            return false;
        }

        /// <summary>
        /// Deletes only the current user's record and passes QIKdb's result straight through. An
        /// exception is logged and gives false.
        /// </summary>
        public static bool DeleteUserSettings()
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false)) {
                    return brivetorDb.DeleteUserSettings(OSEnvironment.UserName);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception deleting User settings for {user}");
            }

            return false;
        }

        /// <summary>
        /// Passes QIKdb's result for the CurrentProfile delete straight through.
        /// </summary>
        public static bool DeleteProfileSettings()
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false)) {
                    return brivetorDb.DeleteSettings(BRIVETORSettingsType.CurrentProfile);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception deleting Profile settings");
            }

            return false;
        }

        /// <summary>
        /// Passes QIKdb's result for the machine-scope delete straight through. An exception gives
        /// false.
        /// </summary>
        public static bool DeleteMachineSettings()
        {
            try
            {
                using (var brivetorDb = new QIKdb(readOnly: false)) {
                    return brivetorDb.DeleteSettings(BRIVETORSettingsType.Machine);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception deleting Machine settings");
            }
            return false;
        }
    }
}
