using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Services.Store;

namespace PriviLin.Core
{
    /// <summary>
    /// Mises à jour Microsoft Store (v1.2.0).
    ///   - Sous le paquet : StoreContext, interrogé lors d'une vérification et installé quand l'utilisateur le demande.
    ///   - Hors paquet (dev/CI) : <see cref="AvailableVersion"/> renvoie null sans rien dire.
    /// </summary>
    public static class StoreUpdates
    {
        /// <summary>
        /// Après l'installation d'une mise à jour, Windows relance l'application avec "--tray".
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterApplicationRestart(string commandLine, int flags);

        /// <summary>
        /// Registered just before an update is installed, so the tray app comes back after Windows
        /// restarts it; failure to register is ignored so the install still goes ahead.
        /// </summary>
        public static void RegisterRestart()
        {
            try { RegisterApplicationRestart("--tray", 0); } catch { }
        }

        [ComImport]
        [Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IInitializeWithWindow
        {
            void Initialize(IntPtr hwnd);
        }

        /// <summary>
        /// Contexte Store associé à la fenêtre visée, pour que ses dialogues s'y rattachent.
        /// </summary>
        private static StoreContext Context(IntPtr hwnd)
        {
            StoreContext context = StoreContext.GetDefault();
            // IntPtr.Zero skips the window binding, leaving the Store dialogs unattached to any
            // window.
            if (hwnd != IntPtr.Zero) ((IInitializeWithWindow)context).Initialize(hwnd);
            return context;
        }

        public static async Task<string> AvailableVersion(IntPtr hwnd)
        {
            // Outside a package StoreContext has no store identity, so the check stops here and
            // reports nothing.
            if (!Paths.IsPackaged) return null;
            try
            {
                var updates = await Context(hwnd).GetAppAndOptionalStorePackageUpdatesAsync();
                if (updates == null || updates.Count == 0) return null;
                try
                {
                    // Only the first update in the list is read. An empty string means an update
                    // exists but its version could not be read, which is different from null (no
                    // update).
                    var v = updates[0].Package.Id.Version;
                    return v.Major + "." + v.Minor + "." + v.Build;
                }
                catch { return ""; }
            }
            catch (Exception ex) { Log.Write("Vérification des mises à jour : " + ex.Message); return null; }
        }

        /// <summary>
        /// null = mise à jour installée ; sinon un message à afficher.
        /// </summary>
        public static async Task<string> Install(IntPtr hwnd)
        {
            try
            {
                var context = Context(hwnd);
                var updates = await context.GetAppAndOptionalStorePackageUpdatesAsync();
                if (updates == null || updates.Count == 0) return "Aucune mise à jour disponible.";
                // Registered before the download starts, because a successful install ends the
                // running process.
                RegisterRestart();
                Log.Write("Installation de la mise à jour Store");
                var result = await context.RequestDownloadAndInstallStorePackageUpdatesAsync(updates);
                // Any state other than Completed, such as a cancelled or failed install, becomes a
                // message for the user.
                return result.OverallState == StorePackageUpdateState.Completed
                    ? null
                    : "Mise à jour non terminée (" + result.OverallState + ").";
            }
            catch (Exception ex)
            {
                Log.Write("Mise à jour : " + ex.Message);
                // Every failure is turned into a message; null is returned only when the install
                // completed.
                return ex.Message;
            }
        }
    }
}
