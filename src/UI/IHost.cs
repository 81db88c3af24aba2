using System;
using PriviLin.Core;

namespace PriviLin.UI
{
    /// <summary>
    /// Contrat entre la fenêtre des réglages et l'hôte : état du logiciel, vérifications,
    /// enregistrement des réglages et mises à jour.
    /// </summary>
    public interface IHost
    {
        Engine Engine { get; }
        DateTime? LastCheck { get; }
        /// <summary>
        /// Raised when the host's state changes, so the settings window can refresh what it shows.
        /// </summary>
        event Action Changed;
        System.Threading.Tasks.Task CheckNow(bool verbose);
        void ShowSettings();
        void SaveSettings();
        bool UpdateAvailable { get; }
        string UpdateVersion { get; }
        bool UpdateInstalling { get; }
        /// <summary>
        /// The update state (available, version, installing) is read through the properties above.
        /// </summary>
        System.Threading.Tasks.Task InstallUpdate();
    }
}
