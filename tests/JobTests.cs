/*
 * These tests run the account import job and its helpers against a fresh SQLite file, then check
 * the stored rows and the trace text. Database is the class fixture: its constructor builds the
 * file and starts the server, while its static Execute and Rows read and write the same file
 * directly. RecordingListener gathers trace output in one static buffer. The JobTests constructor
 * empties that buffer and the four tables before every test. Tests that rename a table restore it
 * in finally, so later tests still find it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;
using MinoTia.WMI_UserGroup.DTO;
using SqlServerStandIn;
using Xunit;

namespace MinoTia.WMI_UserGroup.Tests
{
    /// <summary>Keeps what the trace source "WMI_UserGroup" writes (tests/App.config).</summary>
    public class RecordingListener : TraceListener
    {
        /// <summary>
        /// Static, so the listener instance made from configuration and the tests share one buffer.
        /// Writes and Clear lock the builder itself, so text written from another thread never
        /// interleaves with a clear.
        /// </summary>
        public static readonly StringBuilder Text = new StringBuilder();

        public override void Write(string message)
        {
            lock (Text)
                Text.Append(message);
        }

        public override void WriteLine(string message)
        {
            // Appends "\n" rather than Environment.NewLine, so the "\n" in the asserted texts
            // matches on every platform.
            Write(message + "\n");
        }
    }

    /// <summary>
    /// A fresh SQLite file made from sql/schema.sql, served by the SQL Server stand-in on the port
    /// that tests/App.config names.
    /// </summary>
    public class Database : IDisposable
    {
        /// <summary>
        /// Static so the static Execute and Rows reach the file this fixture made. xUnit creates
        /// the fixture before any test runs.
        /// </summary>
        private static string file;
        private readonly TdsServer server;

        public Database()
        {
            // As Program does, so that the directory file resolves beside the assembly.
            Environment.CurrentDirectory = Path.GetDirectoryName(new Uri(typeof(Database).Assembly.CodeBase).LocalPath);
            file = Path.GetFullPath("test.db");
            // Deleting first means the schema always runs against an empty file, so its statements
            // don't meet tables left by an earlier run.
            File.Delete(file);
            Execute(File.ReadAllText("schema.sql"));
            // Starts only after the schema exists. The port must match the one the code under test
            // is configured to reach.
            server = new TdsServer(14330, file);
        }

        public static void Execute(string sql, params string[] values)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + file))
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>The table's rows, columns joined by "|", sorted.</summary>
        public static List<string> Rows(string table)
        {
            List<string> rows = new List<string>();
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + file))
            {
                connection.Open();
                // The table name is part of the SQL text, because SQLite binds values but not
                // identifiers.
                using (SqliteDataReader reader = new SqliteCommand("SELECT * FROM " + table, connection).ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
            }
            // An ordinal sort makes comparisons independent of insert order and culture. For
            // example, "Admins|…" sorts before "Team|…".
            rows.Sort(StringComparer.Ordinal);
            return rows;
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    public class JobTests : IClassFixture<Database>
    {
        /// <summary>
        /// Al, Team and Sub share one domain prefix. Admins and OtherMachineGuest each come from
        /// another machine. Unknown appears in no expected result.
        /// </summary>
        private const string Al = "S-1-5-21-1-1-1-1001", Team = "S-1-5-21-1-1-1-1101", Sub = "S-1-5-21-1-1-1-1102";
        private const string Admins = "S-1-5-21-2-2-2-2101", OtherMachineGuest = "S-1-5-21-3-3-3-3001", Unknown = "S-1-5-21-9-9-9-9";

        public JobTests(Database database)
        {
            // xUnit builds a new JobTests for each test, but the fixture's database lives across
            // the whole class, so each test starts by emptying it.
            Database.Execute("DELETE FROM DIM_PERMISSION; DELETE FROM DIM_DOMAIN_USER; DELETE FROM DIM_DOMAIN_GROUP; DELETE FROM DOMAIN_USER_GROUP");
            lock (RecordingListener.Text)
                RecordingListener.Text.Clear();
        }

        private static void Permit(params string[] sids)
        {
            foreach (string sid in sids)
                Database.Execute("INSERT INTO DIM_PERMISSION (SID) VALUES (@p0)", sid);
        }

        private static string Names(List<IAccount> accounts)
        {
            // Names keep list order, so the assertions also check ordering. Cast throws if an
            // entry is not an Account.
            return string.Join(" ", accounts.Cast<Account>().Select(account => account.Name));
        }

        [Fact]
        public void ImportReplacesStoredAccountsWithThoseOfThePermittedSids()
        {
            // A stale row in each table, which the import must remove.
            Database.Execute("INSERT INTO DIM_DOMAIN_USER VALUES (@p0, @p0, @p0); INSERT INTO DIM_DOMAIN_GROUP VALUES (@p0, @p0, @p0); INSERT INTO DOMAIN_USER_GROUP VALUES (@p0, @p0, @p0, @p0)", "old");
            Permit(Al, Team, Admins, Unknown);

            new AdministrativeFunctions().InsertDBAllGroupUsersAndDomainOnThread();

            // bea and cy are not permitted SIDs. They appear because Team's membership expands
            // into its users.
            Assert.Equal(new[] { "al|S-1-5-21-1-1-1-1001|t.test", "bea|S-1-5-21-1-1-1-1002|t.test", "cy|S-1-5-21-1-1-1-1003|t.test" }, Database.Rows("DIM_DOMAIN_USER"));
            Assert.Equal(new[] { "Admins|S-1-5-21-2-2-2-2101|PC01", "Team|S-1-5-21-1-1-1-1101|t.test" }, Database.Rows("DIM_DOMAIN_GROUP"));
            // The Admins link to ops is stored even though ops has no DIM_DOMAIN_USER row, which
            // gives the logged count of 4 links.
            Assert.Equal(new[] { "Admins|PC01|ops|PC01", "Team|t.test|al|t.test", "Team|t.test|bea|t.test", "Team|t.test|cy|t.test" }, Database.Rows("DOMAIN_USER_GROUP"));
            Assert.Contains("Users: 3 (domain = 3, local = 0);\nGroups: 2 (domain = 1, local = 1);\nUsers-Groups: 4.", RecordingListener.Text.ToString());
        }

        [Fact]
        public void LookupFlattensGroupsListsEachUserOnceAndReadsTheConfiguredMachine()
        {
            AdministrativeFunctions functions = new AdministrativeFunctions();

            // Sub sits inside Team, yet each user is listed only once. OtherMachineGuest yields no
            // local user because it is not on the configured machine.
            Dictionary<string, List<IAccount>> accounts = functions.GetAllGroupUsersAndDomain(new List<string> { Al, Team, Sub, Admins, OtherMachineGuest });
            Assert.Equal("al bea cy", Names(accounts["domain_users"]));
            Assert.Equal("Team Sub", Names(accounts["domain_groups"]));
            Assert.Equal("Admins", Names(accounts["local_groups"]));
            Assert.Equal("", Names(accounts["local_users"]));

            accounts = functions.GetAllGroupUsersAndDomain(new List<string> { Sub });
            Assert.Equal("bea cy", Names(accounts["domain_users"]));
            Assert.Equal("Sub", Names(accounts["domain_groups"]));
            // Sub alone links to two users, bea and cy.
            Assert.Equal(2, accounts["user_group_domain"].Count);
        }

        [Fact]
        public void FillDataReadsPermissionsAndSurfacesAFailingStatement()
        {
            Permit(Al, Team);
            DTOPermissions permissions = new DTOPermissions();

            SqlUtil.FillData(null, permissions);

            Assert.Equal(new[] { Al, Team }, permissions.DIM_PERMISSION.Select(row => row.SID));
            // With the table renamed, the read fails inside the server. The test expects that
            // failure to come back as SqlException.
            Database.Execute("ALTER TABLE DIM_PERMISSION RENAME TO MOVED");
            try
            {
                Assert.Throws<SqlException>(() => SqlUtil.FillData(null, new DTOPermissions()));
            }
            finally
            {
                Database.Execute("ALTER TABLE MOVED RENAME TO DIM_PERMISSION");
            }
        }

        [Fact]
        public void UpdateOfSeveralDataSetsStoresAllOrNothing()
        {
            Func<string, List<DataSet>> dataSets = secondName =>
            {
                DTOUserGroupDomain first = new DTOUserGroupDomain(), second = new DTOUserGroupDomain();
                first.DIM_DOMAIN_USER.AddDIM_DOMAIN_USERRow("u1", "S-1", "d");
                second.DIM_DOMAIN_USER.AddDIM_DOMAIN_USERRow(secondName, "S-2", "d");
                return new List<DataSet> { first, second };
            };

            // A null name makes the second data set fail. The empty table then shows that the
            // first set's row was not kept either.
            Assert.Throws<SqlException>(() => SqlUtil.ExecuteUpdate(dataSets(null)));
            Assert.Empty(Database.Rows("DIM_DOMAIN_USER"));

            SqlUtil.ExecuteUpdate(dataSets("u2"));
            Assert.Equal(new[] { "u1|S-1|d", "u2|S-2|d" }, Database.Rows("DIM_DOMAIN_USER"));
        }

        [Fact]
        public void LogWritesMessagesAndExceptionChainsToTheListener()
        {
            Log.LogMessage("hello log");
            Log.LogException(new ApplicationException("outer text", new InvalidOperationException("inner text")));

            string text = RecordingListener.Text.ToString();
            Assert.Contains("Message:    hello log", text);
            // The log names the calling test method, qualified by the full class name that
            // GetType() gives.
            Assert.Contains("Method:   " + GetType() + ".LogWritesMessagesAndExceptionChainsToTheListener", text);
            // The exception chain is written outer first, and each Type line is followed by a
            // tab-indented Message line.
            Assert.Contains("Type:       System.ApplicationException\n\t\tMessage:    outer text", text);
            Assert.Contains("Type:       System.InvalidOperationException\n\t\tMessage:    inner text", text);
        }

        [Fact]
        public void FailedImportThrowsAndLogsTheErrorAndKeepsWhatWasStored()
        {
            Database.Execute("INSERT INTO DOMAIN_USER_GROUP VALUES (@p0, @p0, @p0, @p0)", "old");
            Permit(Team);
            Database.Execute("ALTER TABLE DIM_DOMAIN_GROUP RENAME TO MOVED");
            try
            {
                // Assert.Throws needs exactly Exception, not a subclass, carrying SQLite's
                // message.
                Exception error = Assert.Throws<Exception>(() => new AdministrativeFunctions().InsertDBAllGroupUsersAndDomainOnThread());
                Assert.Contains("no such table: DIM_DOMAIN_GROUP", error.Message);
            }
            finally
            {
                Database.Execute("ALTER TABLE MOVED RENAME TO DIM_DOMAIN_GROUP");
            }

            Assert.Contains("no such table: DIM_DOMAIN_GROUP", RecordingListener.Text.ToString());
            // The stale row survives, so removing old rows did not take effect once the group
            // insert failed.
            Assert.Equal(new[] { "old|old|old|old" }, Database.Rows("DOMAIN_USER_GROUP"));
        }
    }
}
