using System;
using System.IO;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace JaldaTro
{
    /// <summary>
    /// Protects strings with ASP.NET Core data protection, its key ring kept under
    /// Constants.KeyRoot. The context is the purpose, so data protected under one context does not
    /// unprotect under another. machineScope false adds the current OS user name as a further
    /// purpose, so the data unprotects only where the same user name is given; the key ring stays
    /// shared, so the OS does not bind it to the user. true leaves the user name out.
    /// </summary>
    public static class DataProtection
    {
        // The application name is fixed so that every program sharing the key ring can read the
        // data, wherever it is installed.
        private static readonly Lazy<IDataProtectionProvider> provider = new Lazy<IDataProtectionProvider>(() =>
            new ServiceCollection().AddDataProtection().SetApplicationName("brivetor")
                .PersistKeysToFileSystem(new DirectoryInfo(Constants.KeyRoot))
                .Services.BuildServiceProvider().GetDataProtectionProvider());

        private static IDataProtector GetProtector(string context, bool machineScope)
        {
            return machineScope ? provider.Value.CreateProtector(context) : provider.Value.CreateProtector(context, OSEnvironment.UserName);
        }

        /// <summary>
        /// Null stays null, so unset fields pass through.
        /// </summary>
        public static string Protect(string data, string context, bool machineScope)
        {
            return data == null ? null : GetProtector(context, machineScope).Protect(data);
        }

        /// <summary>
        /// Throws CryptographicException when the data was protected under another context, scope
        /// or key ring.
        /// </summary>
        public static string Unprotect(string data, string context, bool machineScope)
        {
            return data == null ? null : GetProtector(context, machineScope).Unprotect(data);
        }
    }
}
