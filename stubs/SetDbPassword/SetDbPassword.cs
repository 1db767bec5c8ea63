// Stand-in for the stage of SetupMerge (SetupMerge/src/Program.cs) that cannot run on Linux: it comes after the
// Windows-only permission step (GetAccessControl), which throws here and skips it. Like SetupMerge, it sets the
// database password on CommonApplicationData\Belbenor\snmpLocal.db with ChangePassword; a file that already has a
// password gives NotADb, which SetupMerge lets pass as well.
using System;
using System.Data.SQLite;
using System.IO;

namespace SetDbPassword
{
    class Program
    {
        static void Main()
        {
            string dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Belbenor", "snmpLocal.db");
            string dbPassword = "<database-password>";
            try
            {
                using (SQLiteConnection dbConnection = new SQLiteConnection("Data Source = " + dbPath + "; Version = 3; FailIfMissing=True;"))
                {
                    dbConnection.Open();
                    dbConnection.ChangePassword(dbPassword);
                }
                Console.WriteLine("Database password set: " + dbPath);
            }
            catch (SQLiteException e) when (e.ResultCode == SQLiteErrorCode.NotADb)
            {
                Console.WriteLine("Database already has a password: " + dbPath);
            }
        }
    }
}
