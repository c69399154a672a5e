/*
 * Runs SQL update scripts against a real MariaDB database and checks the results with direct
 * queries outside the tool. Each test drops its table first so a rerun starts clean. A script's
 * validation query sits between marker comments; its first column decides, as in SqlStatusCode,
 * whether the body runs (1), is skipped (0) or stops the run (-1), and its second column supplies
 * a message.
 */
using System;
using System.Data.Common;
using Xunit;

namespace ZalteVik.Tests
{
    /// <summary>
    /// Runs against the MariaDB database named by the connection string in ZALTEVIK_TEST_DB,
    /// through the MySqlConnector provider that App.config registers.
    /// </summary>
    public class SqlTests
    {
        private static string ConnectionString
        {
            get
            {
                var connectionString = Environment.GetEnvironmentVariable("ZALTEVIK_TEST_DB");
                // Without the variable every test fails here with a hint rather than trying an
                // empty connection string.
                if (string.IsNullOrEmpty(connectionString))
                {
                    throw new InvalidOperationException("Set ZALTEVIK_TEST_DB to a MariaDB connection string, as .ci/run does");
                }

                return connectionString;
            }
        }

        private static TestSite NewSite()
        {
            // The connection string named Site carries the MySqlConnector provider name, so -c
            // Site finds both.
            return new TestSite(connectionStrings: "<add name=\"Site\" connectionString=\"" + ConnectionString + "\" providerName=\"MySqlConnector\" />");
        }

        /// <summary>
        /// Opens its own connection through the registered provider; ExecuteScalar returns the
        /// first column of the first row, and COUNT(*) arrives as a long, hence the 0L comparisons.
        /// </summary>
        private static object Query(string commandText)
        {
            using (var connection = DbProviderFactories.GetFactory("MySqlConnector").CreateConnection())
            {
                connection.ConnectionString = ConnectionString;
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = commandText;
                return command.ExecuteScalar();
            }
        }

        private static string Script(string validation, string body)
        {
            return "--BEGINVALIDATINGQUERY\n" + validation + "\n--ENDVALIDATINGQUERY\n" + body;
        }

        [Fact]
        public void ScriptsRunInVersionOrderAndOnlyOnce()
        {
            Query("DROP TABLE IF EXISTS zv_order");
            using (var site = NewSite())
            {
                // 1.0.10 runs only when the table holds exactly two rows, so it depends on 1.0.2
                // having run first.
                site.Write(@"updates\1.0.10.sql", Script("SELECT CASE WHEN COUNT(*) = 2 THEN 1 ELSE 0 END, 'c' FROM zv_order", "INSERT INTO zv_order (v) VALUES ('c')"));
                // 1.0.2 runs only while the table is missing; its body is split into three batches
                // on GO lines, upper or lower case.
                site.Write(@"updates\1.0.2.sql", Script(
                    "SELECT CASE WHEN COUNT(*) = 0 THEN 1 ELSE 0 END, 'zv_order' FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = 'zv_order'",
                    "CREATE TABLE zv_order (id INT AUTO_INCREMENT PRIMARY KEY, v VARCHAR(10))\nGO\n\nINSERT INTO zv_order (v) VALUES ('a')\ngo\nINSERT INTO zv_order (v) VALUES ('b')"));

                site.Run("-p", "updates", "-a", "sql", "-c", "Site");
                // On the second run both validations answer 0, the table existing and holding
                // three rows, so nothing is inserted twice.
                site.Run("-p", "updates", "-a", "sql", "-c", "Site");

                Assert.Equal("a,b,c", Query("SELECT GROUP_CONCAT(v ORDER BY id) FROM zv_order"));
            }
        }

        [Theory]
        [InlineData("true", 0L)]
        [InlineData("false", 1L)]
        public void AValidationAnsweringMinusOneStopsTheRunAndRollsBack(string transaction, long rowsLeft)
        {
            Query("DROP TABLE IF EXISTS zv_stop");
            // InnoDB is needed for the insert to be undone by a rollback.
            Query("CREATE TABLE zv_stop (v VARCHAR(10)) ENGINE=InnoDB");
            using (var site = NewSite())
            {
                site.Write(@"updates\1.0.0.sql", Script("SELECT 1, ''", "INSERT INTO zv_stop VALUES ('a')"));
                site.Write(@"updates\1.0.1.sql", Script("SELECT -1, 'the site is not ready'", "INSERT INTO zv_stop VALUES ('b')"));

                // With -t true the row from 1.0.0 is rolled back (0 left); with false it stays
                // committed (1 left).
                var error = Assert.Throws<InvalidOperationException>(() => site.Run("-p", "updates", "-a", "sql", "-c", "Site", "-t", transaction));

                // The message is the validation's second column followed by the script's file name
                // in brackets.
                Assert.Contains("the site is not ready [1.0.1.sql]", error.Message);
                Assert.Equal(rowsLeft, Query("SELECT COUNT(*) FROM zv_stop"));
            }
        }

        [Fact]
        public void AScriptWithoutValidationRunsOnlyWhenValidationIsOff()
        {
            Query("DROP TABLE IF EXISTS zv_plain");
            using (var site = NewSite())
            {
                site.Write(@"updates\1.0.0.sql", "-- no validation block\nCREATE TABLE zv_plain (v INT)");

                // A script without markers is rejected while validation is on.
                var error = Assert.Throws<InvalidOperationException>(() => site.Run("-p", "updates", "-a", "sql", "-c", "Site"));
                Assert.Contains("Missing validation section", error.Message);

                site.Run("-p", "updates", "-a", "sql", "-c", "Site", "-v", "false");
                // The count succeeds only if the table exists, so it proves the body ran with -v
                // false.
                Assert.Equal(0L, Query("SELECT COUNT(*) FROM zv_plain"));
            }
        }

        [Fact]
        public void AnUnknownConnectionStringNameIsReportedWithTheNamesFound()
        {
            Query("DROP TABLE IF EXISTS zv_unknown");
            using (var site = NewSite())
            {
                site.Write(@"updates\1.0.0.sql", Script("SELECT 1, ''", "CREATE TABLE zv_unknown (v INT)"));

                // With -d true the unknown name is written to the output, not thrown, together
                // with the names present.
                var output = site.Run("-p", "updates", "-a", "sql", "-c", "Other", "-d", "true");

                Assert.Contains("Cannot find connectionstringname Other in configuration file", output);
                Assert.Contains("The following connection strings was found in the configuration file: Site", output);
                // The table is absent, so the script never ran.
                Assert.Equal(0L, Query("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = 'zv_unknown'"));
            }
        }

        [Fact]
        public void AConnectionStringWithItsProviderConnectsWithoutAName()
        {
            Query("DROP TABLE IF EXISTS zv_direct");
            using (var site = NewSite())
            {
                site.Write(@"updates\1.0.0.sql", Script("SELECT 1, ''", "CREATE TABLE zv_direct (v INT)"));

                // -b gives the connection string and -e its provider directly, with no named
                // entry.
                site.Run("-p", "updates", "-a", "sql", "-b", ConnectionString, "-e", "MySqlConnector");

                Assert.Equal(0L, Query("SELECT COUNT(*) FROM zv_direct"));
            }
        }
    }
}
