using System;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Writes the packages the server stand-in serves, those named in stubs/LimeServer/catalog.json (or the
    /// catalog given second), into the folder given first.
    /// </summary>
    static class PackTool
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: PackTool <folder> [catalog.json]");
                return 1;
            }
            foreach (string file in PackageWriter.WriteCatalogPackages(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "catalog.json"), args[0]))
                Console.WriteLine(file);
            return 0;
        }
    }
}
