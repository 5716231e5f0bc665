// The library's example: it plays the setup program that calls the upgrade package.
using System;
using System.Linq;

namespace ElreRia.UpgradePackage.Example
{
    class Program
    {
        static void Main(string[] args)
        {
            // Six fixed arguments plus at least one database name are needed, so fewer than seven
            // prints the usage line.
            if (args.Length < 7)
            {
                Console.WriteLine("usage: Example <server> <user> <password> <sqlcmdPath> <upgradeScript> <logFolder> <database>...");
                return;
            }
            var databases = args.Skip(6).ToList();
            // Runner takes the arguments in another order than the command line: user, password,
            // server, databases, script, log folder, then sqlcmd path.
            string failed = Runner.UpgradeDatabase(args[1], args[2], args[0], databases, args[4], args[5], args[3]);
            if (failed == null)
            {
                Console.WriteLine("sqlcmd could not be started: see the log folder beside the example");
                return;
            }
            Console.WriteLine("upgrade failed on: " + (failed == "" ? "none" : failed));
            // Failed names come back joined by ", ", so splitting removes them. With databases A
            // and B and a result of "B", only A is repaired and registered. An empty result splits
            // into one empty name, which removes nothing.
            foreach (string db in databases.Except(failed.Split(", ")))
            {
                string connection = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}", args[0], db, args[1], args[2]);
                Console.WriteLine(db + ": captions repaired: " + new RepairData(connection).ProcessData());
                Runner.RegistAPI(db, args[0], args[1], args[2]);
                Console.WriteLine(db + ": registered with the API (failures go to the log)");
            }
        }
    }
}
