// Stand-in for Windows.Storage.ApplicationData, the Windows Runtime type that Paths.cs calls.
// Windows is the host: this gives the package's local cache folder a place in the user's
// local application data.
using System;
using System.IO;

namespace Windows.Storage
{
    public sealed class StorageFolder
    {
        public string Path { get; set; }
    }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalCacheFolder { get; } = new StorageFolder
        {
            Path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", "PriviLin", "LocalCache")
        };
    }
}
