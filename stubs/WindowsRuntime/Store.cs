// Stand-in for Windows.Services.Store, the Microsoft Store API that StoreUpdates.cs calls.
// The Store is part of the host and can't be had here: this Store never has an update to offer.
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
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

    // StoreUpdates casts it to the window-binding COM interface, which the real Store object
    // answers: GetDefault hands out a proxy that accepts that cast too.
    public class StoreContext : MarshalByRefObject
    {
        StoreContext() { }

        public static StoreContext GetDefault() => (StoreContext)new WindowBinding(new StoreContext()).GetTransparentProxy();

        /// <summary>Runs the context's own methods; any other call, such as binding to a window, does nothing.</summary>
        sealed class WindowBinding : RealProxy, IRemotingTypeInfo
        {
            readonly StoreContext _context;

            public WindowBinding(StoreContext context) : base(typeof(StoreContext)) { _context = context; }

            public string TypeName { get => typeof(StoreContext).FullName; set { } }

            public bool CanCastTo(Type type, object o) => type.IsInterface || type.IsAssignableFrom(typeof(StoreContext));

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                return call.MethodBase.DeclaringType.IsAssignableFrom(typeof(StoreContext))
                    ? RemotingServices.ExecuteMessage(_context, call)
                    : new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
        }

        public Task<IReadOnlyList<StorePackageUpdate>> GetAppAndOptionalStorePackageUpdatesAsync()
            => Task.FromResult<IReadOnlyList<StorePackageUpdate>>(new List<StorePackageUpdate>());

        /// <summary>Nothing to download: the given updates are all installed at once.</summary>
        public Task<StorePackageUpdateResult> RequestDownloadAndInstallStorePackageUpdatesAsync(IEnumerable<StorePackageUpdate> updates)
            => Task.FromResult(new StorePackageUpdateResult { OverallState = StorePackageUpdateState.Completed });
    }
}
