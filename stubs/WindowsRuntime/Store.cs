// Stand-in for Windows.Services.Store, the Microsoft Store API that StoreUpdates.cs calls.
// The Store is part of the host and can't be had here: this Store never has an update to offer.
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.ApplicationModel;

namespace Windows.Services.Store
{
    public enum StorePackageUpdateState { Completed }

    public sealed class StorePackageUpdate
    {
        public Package Package { get; set; }
    }

    public sealed class StorePackageUpdateResult
    {
        public StorePackageUpdateState OverallState { get; set; }
    }

    // Not sealed: StoreUpdates casts it to the window-binding COM interface, which the real
    // Store object answers and this stand-in does not.
    public class StoreContext
    {
        public static StoreContext GetDefault() => new StoreContext();

        public Task<IReadOnlyList<StorePackageUpdate>> GetAppAndOptionalStorePackageUpdatesAsync()
            => Task.FromResult<IReadOnlyList<StorePackageUpdate>>(new List<StorePackageUpdate>());

        /// <summary>Nothing to download: the given updates are all installed at once.</summary>
        public Task<StorePackageUpdateResult> RequestDownloadAndInstallStorePackageUpdatesAsync(IEnumerable<StorePackageUpdate> updates)
            => Task.FromResult(new StorePackageUpdateResult { OverallState = StorePackageUpdateState.Completed });
    }
}
