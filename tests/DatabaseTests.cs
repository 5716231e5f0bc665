/*
 * Integration tests that run Runner, SQLHelper and RepairData against the SQL Server that
 * SqlServerFixture provides. They check both the data these leave behind and the text they write
 * to the error log. Each test uses randomly suffixed names and clears the shared log folder first,
 * so Log() reads only that test's entries.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;

namespace ElreRia.UpgradePackage.Tests
{
    public class DatabaseTests : IClassFixture<SqlServerFixture>
    {
        /// <summary>
        /// This is the folder Utils.WriteErrorLog writes to, because both paths resolve from the
        /// application base directory.
        /// </summary>
        static readonly string logFolder = Path.Combine(AppContext.BaseDirectory, "log");
        readonly SqlServerFixture sqlServer;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own temp folder for
        /// the script and the sqlcmd output.
        /// </summary>
        readonly string logPath = Path.Combine(Path.GetTempPath(), NewName("logs"));

        public DatabaseTests(SqlServerFixture sqlServer)
        {
            this.sqlServer = sqlServer;
            if (Directory.Exists(logFolder))
                Directory.Delete(logFolder, true);
            Directory.CreateDirectory(logPath);
        }

        static string Log()
        {
            return Directory.Exists(logFolder) ? string.Concat(Directory.GetFiles(logFolder).Select(File.ReadAllText)) : "";
        }

        static string NewName(string prefix)
        {
            // Eight hex characters from a new GUID, as in db3f9a01c2, keep names from separate
            // tests and runs apart.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        SQLHelper Db(string name)
        {
            return new SQLHelper(sqlServer.Name, "sa", "pw", name);
        }

        string Upgrade(params string[] databases)
        {
            string script = Path.Combine(logPath, "upgrade.sql");
            // The script has two batches separated by go. The insert prints the rows-affected line
            // that the first test looks for, and a database that already has the table fails on
            // the create.
            File.WriteAllText(script, "create table Upgraded (Version int)\ngo\ninsert into Upgraded values (2)\n");
            return Runner.UpgradeDatabase("sa", "pw", sqlServer.Name, databases, script, logPath, Path.Combine(AppContext.BaseDirectory, "sqlcmd"));
        }

        [Fact]
        public void UpgradeDatabaseRunsTheScriptOnEachDatabase()
        {
            string db1 = NewName("db"), db2 = NewName("db");
            Assert.Equal("", Upgrade(db1, db2));
            foreach (string db in new[] { db1, db2 })
            {
                Assert.Equal(2, Db(db).ExcuteDSSql("select Version from Upgraded").Tables[0].Rows[0]["Version"]);
                Assert.Contains("(1 rows affected)", File.ReadAllText(Path.Combine(logPath, db + ".log")));
            }
        }

        [Fact]
        public void UpgradeDatabaseReturnsTheDatabasesThatFailed()
        {
            string db1 = NewName("db"), db2 = NewName("db");
            // Creating the table beforehand makes the script fail on db2 only, so the result is
            // exactly db2 with no trailing separator.
            Db(db2).ExcuteNonSql("create table Upgraded (Version int)");
            Assert.Equal(db2, Upgrade(db1, db2));
            Assert.Contains("already exists", File.ReadAllText(Path.Combine(logPath, db2 + ".log")));

            string missing = Path.Combine(Path.GetTempPath(), NewName("nosqlcmd"));
            // A tool path that does not exist makes Process.Start throw, so UpgradeDatabase
            // returns null and the logged message contains that path.
            Assert.Null(Runner.UpgradeDatabase("sa", "pw", sqlServer.Name, new[] { db1 }, "upgrade.sql", logPath, missing));
            Assert.Contains(missing, Log());
        }

        [Fact]
        public void RegistAPIInsertsThenUpdatesTheServerConfigRow()
        {
            var api = Db("D9MasterApi");
            // RegistAPI writes to this table in the D9MasterApi database, and its column order
            // matches the expected row below.
            api.ExcuteNonSql("create table ServerConfig (ServerName nvarchar(50), DatabaseName nvarchar(50), Account nvarchar(50), PassWord nvarchar(100), AccountSetName nvarchar(50))");

            Runner.RegistAPI("account1", sqlServer.Name, "sa", "first");
            var row = api.ExcuteDSSql("select * from ServerConfig").Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { sqlServer.Name, "account1", "sa", StringSecurity.EncryptDES("first", "KEY_PLAC"), "account1" }, row.ItemArray);

            // Because the database name is the same, the merge updates the existing row instead of
            // adding a second one, which Single verifies.
            Runner.RegistAPI("account1", sqlServer.Name, "admin", "second");
            row = api.ExcuteDSSql("select * from ServerConfig").Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal("admin", row["Account"]);
            Assert.Equal("second", StringSecurity.DecryptDES((string)row["PassWord"], "KEY_PLACEHOLDER"));

            // Port 1 makes the connection fail; RegistAPI swallows the exception, and the stack
            // trace in the log names the method.
            Runner.RegistAPI("account1", "127.0.0.1,1", "sa", "pw");
            Assert.Contains("Runner.RegistAPI", Log());
        }

        [Fact]
        public void SQLHelperClosesItsConnectionWhenAStatementFails()
        {
            var db = Db(NewName("db"));
            // Each failing call must leave SQLHelper usable, which the statements after the throws
            // confirm.
            Assert.Throws<SqlException>(() => db.ExcuteNonSql("select * from Missing"));
            Assert.Throws<SqlException>(() => db.ExcuteNonSql("select * from Missing where Id = @Id", new SqlParameter("@Id", 1)));
            Assert.Throws<SqlException>(() => db.ExcuteDSSql("select * from Missing"));
            db.ExcuteNonSql("create table Present (Id int)");
            Assert.Empty(db.ExcuteDSSql("select * from Present").Tables[0].Rows);
        }

        [Fact]
        public void ProcessDataFillsEmptyCaptionsFromTheCustomFields()
        {
            string name = NewName("account");
            var db = Db(name);
            // Seeds custom-field JSON for each element and kind, plus caption tables that mix
            // empty and filled captions.
            db.ExcuteNonSql(@"create table customFieldData (elementid nvarchar(50), content nvarchar(max), configKind nvarchar(10))
                insert into customFieldData values ('b2948cb5_0_In', '{""costom1"":{""Caption"":""Colour"",""Width"":80},""costom2"":{""Caption"":""Size""}}', 'grid'),
                    ('a298cb82_0', '{""costom1"":{""Caption"":""Brand""}}', 'grid'),
                    ('a298cb82_0', '[{""Name"":""costom2"",""Label"":""Remark"",""Type"":""text""}]', 'form')
                create table CustomBillDetailColumnsDefines (BillType int, InOrOut nvarchar(10), CustomerOrder int, CustomerCaption nvarchar(50))
                insert into CustomBillDetailColumnsDefines values (184, 'I', 1, ''), (184, 'I', 2, 'Kept'), (305, '', 1, '')
                create table CustomBillColumnsDefines (BillType int, CustomerOrder int, CustomerCaption nvarchar(50))
                insert into CustomBillColumnsDefines values (305, 2, '')");
            string connection = "Data Source=" + sqlServer.Name + ";Initial Catalog=" + name + ";User ID=sa;Password=pw";

            Assert.True(new RepairData(connection).ProcessData());
            var details = db.ExcuteDSSql("select CustomerCaption from CustomBillDetailColumnsDefines order by BillType, CustomerOrder").Tables[0].Rows;
            // Only empty captions change: the 184 row at order 1 gets costom1's grid caption, the
            // filled Kept stays as it is, and the 305 row takes the caption from its own element.
            Assert.Equal(new object[] { "Colour", "Kept", "Brand" }, details.Cast<DataRow>().Select(r => r[0]));
            // The header table takes the Label of the form field named costom2, which matches its
            // column order 2.
            Assert.Equal("Remark", db.ExcuteDSSql("select CustomerCaption from CustomBillColumnsDefines").Tables[0].Rows[0][0]);
        }

        [Fact]
        public void ProcessDataLogsWithThePasswordHiddenAndThrows()
        {
            // This database is never created, so ProcessData fails once it tries to connect.
            string connection = "Data Source=" + sqlServer.Name + ";Initial Catalog=" + NewName("empty") + ";User ID=sa;Password=hidden7";

            Assert.ThrowsAny<Exception>(() => new RepairData(connection).ProcessData());
            // The logged connection string must show the password masked with asterisks while
            // still carrying the ProcessData stack frame.
            Assert.Contains("Password=******", Log());
            Assert.DoesNotContain("hidden7", Log());
            Assert.Contains("at ElreRia.UpgradePackage.RepairData.ProcessData()", Log());
        }
    }
}
