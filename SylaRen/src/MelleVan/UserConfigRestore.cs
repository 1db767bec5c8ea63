/*
 * Recreates user.config under the common application data folder from a backup in the settings
 * table when the file cannot be loaded. Returns true only after writing it, false when the file
 * loads or no backup row exists; a write failure is rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace MelleVan
{
    internal static class UserConfigRestore
    {
        public static bool RestoreUserConfig()
        {
            var userConfigPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Belbenor\\user.config";
            string userConfigBackup = null;
            try
            {
                //If user.config does not exist, this will throw
                XDocument.Load(userConfigPath);
            }
            catch (Exception ex)
            {
                // Any load error, including malformed XML, leads here, so an existing but
                // unreadable file is overwritten with the backup.
                using (var entityContext = new snmpLocalEntities())
                {
                    setting userConfigFoundInDb = entityContext.settings.Where(w => w.field == "userconfigbackup").FirstOrDefault();
                    if (userConfigFoundInDb != null)
                    {
                        userConfigBackup = userConfigFoundInDb.value;
                    }
                    else
                    {
                        Console.WriteLine("There is no UserConfigPath config backup.");
                        return false;
                    }
                }
                try
                {
                    File.WriteAllText(userConfigPath, userConfigBackup);
                    return true;
                }
                catch (Exception fileException)
                {
                    Console.WriteLine("Could not restore user config. CALL SUPPORT!");
                    throw;
                }
            }
            return false;
        }
    }
}
