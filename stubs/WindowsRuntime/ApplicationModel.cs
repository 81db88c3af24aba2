// Stand-in for Windows.ApplicationModel and Windows.ApplicationModel.Activation, the Windows
// Runtime types that Integration.cs and StoreUpdates.cs call. Windows is the host and no
// registry serves these projections here: this keeps only the members PriviLin calls, for a
// program that runs outside an MSIX package (no startup task, no activation by Windows).
using System.Threading.Tasks;

namespace Windows.ApplicationModel
{
    public enum StartupTaskState { Disabled, DisabledByUser, Enabled, DisabledByPolicy }

    /// <summary>The startup task declared by the package, kept in memory.</summary>
    public sealed class StartupTask
    {
        public StartupTaskState State { get; private set; }

        public static Task<StartupTask> GetAsync(string taskId) => Task.FromResult(new StartupTask());

        public Task<StartupTaskState> RequestEnableAsync()
        {
            State = StartupTaskState.Enabled;
            return Task.FromResult(State);
        }

        public void Disable() => State = StartupTaskState.Disabled;
    }

    public static class AppInstance
    {
        /// <summary>Null: the program was started by hand, not activated by Windows.</summary>
        public static Activation.IActivatedEventArgs GetActivatedEventArgs() => null;
    }

    public struct PackageVersion
    {
        public ushort Major, Minor, Build, Revision;
    }

    public sealed class PackageId
    {
        public PackageVersion Version { get; set; }
    }

    public sealed class Package
    {
        public PackageId Id { get; set; }
    }
}

namespace Windows.ApplicationModel.Activation
{
    public enum ActivationKind { Launch, StartupTask }

    public interface IActivatedEventArgs
    {
        ActivationKind Kind { get; }
    }
}
