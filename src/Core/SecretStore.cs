using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PriviLin.Core
{
    /// <summary>
    /// La connexion au relais (clé de l'appareil comprise), protégée pour l'utilisateur Windows
    /// courant dans connexion.dat, à part de reglages.json.
    /// </summary>
    public static class SecretStore
    {
        /// <summary>Null quand le poste n'est pas activé ou que le fichier est illisible.</summary>
        public static Connection Load()
        {
            if (!File.Exists(Paths.ConnectionFile)) return null;
            try
            {
                byte[] clear = ProtectedData.Unprotect(File.ReadAllBytes(Paths.ConnectionFile), null, DataProtectionScope.CurrentUser);
                return Json.Deserialize<Connection>(Encoding.UTF8.GetString(clear));
            }
            catch (Exception ex) { Log.Write("Connexion illisible (" + Paths.ConnectionFile + ") : " + ex.Message); return null; }
        }

        public static void Save(Connection c)
        {
            Directory.CreateDirectory(Paths.DataDir);
            File.WriteAllBytes(Paths.ConnectionFile,
                ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(c)), null, DataProtectionScope.CurrentUser));
        }

        public static void Delete() => File.Delete(Paths.ConnectionFile);
    }
}
