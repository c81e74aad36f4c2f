using System;

namespace JaldaTro
{
    /// <summary>
    /// The signed-in user's saved credentials, kept as user settings under the identity in the
    /// settings store; the store protects the secret with the user name as context.
    /// </summary>
    public static class Credentials
    {
        public static void Save(string identity, string username, string secret)
        {
            try
            {
                using (var brivetorDb = new QIKdb())
                {
                    if (!brivetorDb.SaveUserSettings(identity, new BRIVETORUserSettings() { Username = username, OAuthToken = secret, LastLogin = DateTime.Now }))
                        Logger.LogError("Failed to save credentials for {0}", identity);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception saving credentials for {0}", identity);
            }
        }

        /// <summary>
        /// False when nothing is saved under the identity or the secret cannot be unprotected.
        /// </summary>
        public static bool Load(string identity, out string username, out string secret)
        {
            username = null;
            secret = null;
            try
            {
                using (var brivetorDb = new QIKdb())
                {
                    BRIVETORUserSettings settings = brivetorDb.GetUserSettings(identity);
                    if (settings == null)
                        return false;

                    username = settings.Username;
                    secret = settings.OAuthToken;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception loading credentials for {0}", identity);
            }
            return false;
        }

        public static void Delete(string identity)
        {
            try
            {
                using (var brivetorDb = new QIKdb())
                {
                    if (!brivetorDb.DeleteUserSettings(identity))
                        Logger.LogError("Failed to delete credentials for {0}", identity);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception deleting credentials for {0}", identity);
            }
        }
    }
}
