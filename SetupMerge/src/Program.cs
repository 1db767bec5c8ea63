/*
 * Sets up a shared machine-wide copy of the local SQLite database and the settings file. It moves
 * the per-user copies into the shared folder, or fills an empty or missing shared database from a
 * clean copy through CopyNewDb. It then grants the built-in Users group Modify rights on the
 * shared folder and files, upgrades the schema when no version row exists, and finally sets a
 * database password. The steps must run in this order, because the permission, upgrade and
 * password steps all work on the file placed at sharedDbPath. Many steps catch their own
 * exceptions, print the message and wait for a key, so later steps can still run.
 */
using System;
using System.Linq;

using System.Data.SQLite;
using System.Data;
using System.IO;

namespace SetupMerge
{
    class Program
    {
        static void Main(string[] args)
        {
            // Both paths end in the same file name, so a moved user copy takes the shared copy's
            // place; the paths are joined with literal backslashes.
            string userDbPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\snmpLocal.db";
            string sharedDbPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Belbenor\\snmpLocal.db";


            // Decision table: an empty user file is deleted and a clean copy is placed at the
            // shared path. A non-empty user file replaces the shared one. With no user file, an
            // empty shared file is replaced by a clean copy, a missing shared file is created from
            // the clean copy, and a non-empty shared file is left as it is.
            if (File.Exists(userDbPath))
            {
                // A length below 1 means a zero-byte file, which is treated as an unusable
                // database.
                if (new FileInfo(userDbPath).Length < 1)
                {
                    try
                    {
                        File.Delete(userDbPath);
                        // CopyNewDb does not overwrite, so if a shared database already exists
                        // here the copy fails inside CopyNewDb and the existing shared file stays.
                        CopyNewDb(sharedDbPath);
                    }
                    catch (Exception exp)
                    {
                        Console.WriteLine(exp.Message);
                        Console.WriteLine("Jegyezze fel a fenti hibaüzenetet, majd nyomjon le egy billentyűt a kilépéshez...");
                        Console.ReadKey();
                    }

                } else
                {
                    try
                    {
                        if (File.Exists(sharedDbPath))
                        {
                            // File.Move will not overwrite an existing destination, so the old
                            // shared copy is removed first.
                            File.Delete(sharedDbPath);
                        }
                        // Moving, rather than copying, removes the user file, so a later run takes
                        // one of the branches that handle a missing user file.
                        File.Move(userDbPath, sharedDbPath);
                    }
                    catch (Exception exp)
                    {
                        Console.WriteLine(exp.Message);
                        Console.WriteLine("Jegyezze fel a fenti hibaüzenetet, majd nyomjon le egy billentyűt a kilépéshez...");
                        Console.ReadKey();
                    }
                }                
            }
            else if (File.Exists(sharedDbPath) && new FileInfo(sharedDbPath).Length < 1)
            {
                File.Delete(sharedDbPath);
                CopyNewDb(sharedDbPath);
            } else if (!File.Exists(sharedDbPath))
            {
                CopyNewDb(sharedDbPath);
            }

            string userConfigPath;
            string sharedConfigPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Belbenor\\user.config";
            // Starts empty so the settings step is skipped when the per-user folder is missing or
            // cannot be listed.
            string[] confDir = new string[] {};
            if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Valrelin"))
            {
                try
                {
                    confDir = Directory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Valrelin");
                }
                catch (Exception exc)
                {
                    Console.WriteLine("Previous config folder enumaeration error! " + exc.Message);
                    Console.WriteLine("Jegyezze fel a hibát, majd nyomjon meg egy billentyűt a folytatáshoz!");
                    Console.ReadKey();
                }
            }
            
            if (confDir.Length > 0)
            {
                // Sorted by ascending creation time, so Last() picks the most recently created
                // subfolder; for example, of two version folders, the newer one supplies
                // user.config.
                var res = (new DirectoryInfo(confDir[0]).GetDirectories()).OrderBy(d => d.CreationTime);
                // With no subfolders, nothing is moved and the shared settings file stays as it
                // was.
                if (res.Count() > 0)
                {
                    userConfigPath = confDir[0] + @"\" + res.Last().Name + @"\user.config";
                    if (File.Exists(userConfigPath))
                    {
                        // A user.config under 40 bytes is treated as having no usable settings and
                        // is deleted instead of moved; the permission and database steps that
                        // follow still run.
                        if (new FileInfo(userConfigPath).Length < 40)
                        {
                            try
                            {
                                File.Delete(userConfigPath);
                            }
                            catch (Exception exp)
                            {
                                Console.WriteLine(exp.Message);
                                Console.WriteLine("Jegyezze fel a fenti hibaüzenetet, majd nyomjon le egy billentyűt a kilépéshez...");
                                Console.ReadKey();
                            }
                        }
                        else
                        {
                            try
                            {
                                // The same delete-then-move as for the database, because File.Move
                                // refuses an existing destination.
                                if (File.Exists(sharedConfigPath))
                                {
                                    File.Delete(sharedConfigPath);
                                }
                                File.Move(userConfigPath, sharedConfigPath);
                            }
                            catch (Exception exp)
                            {
                                Console.WriteLine(exp.Message);
                                Console.WriteLine("Jegyezze fel a fenti hibaüzenetet, majd nyomjon le egy billentyűt a kilépéshez...");
                                Console.ReadKey();
                            }
                        }
                    }
                }
            }

            bool isModified = false;

            try
            {
                // Everything from here is inside one try, so a failure while setting permissions
                // skips the schema upgrade and the password step and goes to the handler at the
                // end of Main.
                DirectoryInfo dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Belbenor"));
                System.Security.AccessControl.DirectorySecurity dirAccessControl = dir.GetAccessControl();
                FileInfo dbFile = new FileInfo(sharedDbPath);
                System.Security.AccessControl.FileSecurity fileAccessControl = dbFile.GetAccessControl();

                System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                Console.WriteLine(identity.User.AccountDomainSid);
                // The inherit-only rule gives Users Modify rights on files and subfolders created
                // under the shared folder, but not on the folder entry itself.
                System.Security.AccessControl.FileSystemAccessRule inheritedAccessRule = new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, identity.User.AccountDomainSid), System.Security.AccessControl.FileSystemRights.Modify, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.InheritOnly, System.Security.AccessControl.AccessControlType.Allow);
                // A plain rule with no inheritance, applied directly to the database file now and
                // reused for the settings file below.
                System.Security.AccessControl.FileSystemAccessRule fileSystemAccessRule = new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, identity.User.AccountDomainSid), System.Security.AccessControl.FileSystemRights.Modify, System.Security.AccessControl.AccessControlType.Allow);

                // Add merges the rule into the rules already present; nothing changes on disk
                // until SetAccessControl writes the security object back.
                dirAccessControl.ModifyAccessRule(System.Security.AccessControl.AccessControlModification.Add, inheritedAccessRule, out isModified);
                dir.SetAccessControl(dirAccessControl);
                fileAccessControl.ModifyAccessRule(System.Security.AccessControl.AccessControlModification.Add, fileSystemAccessRule, out isModified);
                dbFile.SetAccessControl(fileAccessControl);

                // The shared settings file can be absent when no per-user file was moved and none
                // existed before.
                if (File.Exists(sharedConfigPath))
                {
                    FileInfo user = new FileInfo(sharedConfigPath);
                    System.Security.AccessControl.FileSecurity userAccessControl = user.GetAccessControl();
                    userAccessControl.ModifyAccessRule(System.Security.AccessControl.AccessControlModification.Add, fileSystemAccessRule, out isModified);
                    user.SetAccessControl(userAccessControl);
                }
                try
                {
                    // FailIfMissing makes Open throw instead of silently creating an empty
                    // database.
                    using (SQLiteConnection dbConnection = new SQLiteConnection("Data Source = " + sharedDbPath + "; Version = 3; FailIfMissing=True;"))
                    {
                        
                        string currVer = null;
                        dbConnection.Open();
                        // If several version rows exist, the last one read wins; no row leaves
                        // currVer null, which triggers the upgrade.
                        using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM settings WHERE field = 'version'", dbConnection))
                        using (SQLiteDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                currVer = r["value"].ToString();
                            }
                        }

                        // The statements run one at a time with no transaction, so if one throws,
                        // the earlier ones stay applied. The exception is then rethrown to the
                        // outer handler unless it is NotADb.
                        if (currVer == null)
                        {
                            Console.WriteLine("Database needs updating!");
                            Console.WriteLine(new SQLiteCommand("DELETE FROM settings;", dbConnection).ExecuteNonQuery().ToString() + " row(s) deleted");
                            Console.WriteLine(new SQLiteCommand("DROP TABLE deviceTypesTemp;", dbConnection).ExecuteNonQuery().ToString() + "deviceTypesTemp table dropped");
                            Console.WriteLine(new SQLiteCommand("DROP TABLE devicesTemp;", dbConnection).ExecuteNonQuery().ToString() + "devicesTemp table dropped");
                            Console.WriteLine(new SQLiteCommand("DROP TABLE defaultSettings;", dbConnection).ExecuteNonQuery().ToString() + "defaultSettings table dropped");
                            Console.WriteLine(new SQLiteCommand("DROP TABLE logs;", dbConnection).ExecuteNonQuery().ToString() + "logs table dropped");
                            Console.WriteLine(new SQLiteCommand("ALTER TABLE devices ADD COLUMN licenseText TEXT;", dbConnection).ExecuteNonQuery().ToString() + " licenseText column added to devices table");
                            // Writing the version row makes later runs take the already-up-to-date
                            // branch.
                            Console.WriteLine(new SQLiteCommand("INSERT INTO settings VALUES ('version', '1.8');", dbConnection).ExecuteNonQuery().ToString() + " version row inserted into settings");
                            // VACUUM rebuilds the file to reclaim the pages freed by the dropped
                            // tables.
                            new SQLiteCommand("VACUUM;", dbConnection).ExecuteNonQuery();
                            Console.WriteLine("Database updated!");
                        } else
                        {
                            Console.WriteLine("Database is already up to date! " + currVer);
                        }
                        
                    }

                    // Any failure in this block other than NotADb is rethrown to the outer
                    // handler. A file that is already password-protected cannot be read without
                    // the key and reports NotADb, so a second run skips the upgrade and
                    // re-keying here.
                    string dbPassword = "<database-password>";

                    // A fresh connection is opened after the first one is disposed, so the
                    // password change is made on a connection with no open readers.
                    using (SQLiteConnection dbConnection = new SQLiteConnection("Data Source = " + sharedDbPath + "; Version = 3; FailIfMissing=True;"))
                    {
                        dbConnection.Open();
                        // Sets the password with no key in the connection string, so this only
                        // works while the file is still unencrypted. Afterwards, opening without
                        // the password fails with NotADb.
                        dbConnection.ChangePassword(dbPassword);
                    }
                }
                
                catch (SQLiteException e)
                {
                    // Only NotADb is swallowed, which is the result of an already-encrypted file;
                    // any other SQLite error reaches the outer handler.
                    if (e.ResultCode != SQLiteErrorCode.NotADb)
                        throw;
                }

            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message);
                Console.WriteLine("Jegyezze fel a fenti hibaüzenetet, majd nyomjon le egy billentyűt a kilépéshez...");
                Console.ReadKey();
            }
        } //Main

        /// <summary>
        /// Copies the clean database shipped next to the executable to the path given in newf. A
        /// missing source file or an existing destination is caught here, so the caller carries on
        /// either way.
        /// </summary>
        private static void CopyNewDb(string newf)
        {
            try
            {
                // Copy clean database to new file
                string cleanDbPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\snmpLocal.db";
                Console.WriteLine("clean: " + cleanDbPath);
                // Without the overwrite flag, an existing destination makes the copy throw.
                File.Copy(cleanDbPath, newf);
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message);
                Console.WriteLine("Jegyezze fel a fenti hibaüzenetet, majd nyomjon le egy billentyűt a kilépéshez...");
                Console.ReadKey();
            }
        } //CopyNewDb
    } //Program class
} //SetupMerge
