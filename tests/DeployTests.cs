/*
 * Drives the deploy tool end to end through TestSite, which builds a temporary site and update
 * folder, appends -s and runs Deploy from the root folder, so relative patterns resolve there.
 * Most tests write config transforms that each insert one appSettings key, then read the keys back
 * from web.config to learn which transforms ran and in what order. Error cases assert the
 * exception type and message, and one test calls the entry point to check exit codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using ZalteVik.Common;

namespace ZalteVik.Tests
{
    public class DeployTests
    {
        [Fact]
        public void ConfigTransformsRunInVersionOrderAndWriteTheConfigSourceBack()
        {
            // The connection strings live in a configSource file, so the transform must reach them
            // through web.config and the result must land back in that file.
            using (var site = new TestSite(connectionStrings: "<add name=\"Site\" connectionString=\"one\" />"))
            {
                const string setConnectionString = "<configuration xmlns:xdt=\"http://schemas.microsoft.com/XML-Document-Transform\"><connectionStrings><add name=\"Site\" connectionString=\"{0}\" xdt:Transform=\"SetAttributes\" xdt:Locator=\"Match(name)\" /></connectionStrings></configuration>";
                // Written out of order: by version 1.0.2 runs before 1.0.10, leaving "ten"; as
                // plain text "1.0.10" sorts first ('1' before '2') and "two" would win.
                site.Write(@"updates\1.0.10.config", string.Format(setConnectionString, "ten"));
                site.Write(@"updates\1.0.2.config", string.Format(setConnectionString, "two"));

                var output = site.Run("-p", "updates", "-a", "config");

                Assert.Contains("1.0.10.config", output);
                Assert.Contains("connectionString=\"ten\"", site.Read(@"site\connectionStrings.config"));
                var webConfig = site.Read(@"site\web.config");
                // web.config keeps its configSource reference and gains no inline add elements, so
                // the transformed section went back to connectionStrings.config.
                Assert.Contains("<connectionStrings configSource=\"connectionStrings.config\"", webConfig);
                Assert.DoesNotContain("<add", webConfig);
            }
        }

        /// <summary>
        /// The config action means 1.0.3.sql never counts. A plain folder takes only its own files;
        /// * steps one level (b's .xml counts, deep does not); ** takes every folder below; a file
        /// wildcard filters names; a file named outright runs although hotfix is no version number.
        /// </summary>
        [Theory]
        [InlineData(@"updates", "u2 u10")]
        [InlineData(@"site\..\updates", "u2 u10")]
        [InlineData(@"{root}\updates\a", "a")]
        [InlineData(@"updates\*", "a b")]
        [InlineData(@"updates\**", "u2 u10 a b deep")]
        [InlineData(@"updates\**\1.2.0.xml", "b")]
        [InlineData(@"updates\1.0.*", "u2 u10")]
        [InlineData(@"single\hotfix.config", "hotfix")]
        public void PatternsFindTheirUpdateFiles(string pattern, string keys)
        {
            using (var site = new TestSite())
            {
                site.Write(@"updates\1.0.2.config", TestSite.AddKey("u2"));
                site.Write(@"updates\1.0.10.config", TestSite.AddKey("u10"));
                site.Write(@"updates\1.0.3.sql", "not run with -a config");
                site.Write(@"updates\a\1.1.0.config", TestSite.AddKey("a"));
                site.Write(@"updates\b\1.2.0.xml", TestSite.AddKey("b"));
                site.Write(@"updates\b\deep\1.3.0.config", TestSite.AddKey("deep"));
                site.Write(@"single\hotfix.config", TestSite.AddKey("hotfix"));

                // Patterns use backslashes, so an absolute root with forward slashes is rewritten
                // before it replaces {root}.
                site.Run("-p", pattern.Replace("{root}", site.Root.Replace('/', '\\')), "-a", "config");

                // Folders are listed in the file system's order, so only the set is compared.
                Assert.Equal(keys.Split(' ').OrderBy(k => k), site.Keys().OrderBy(k => k));
            }
        }

        /// <summary>
        /// Each pattern is rejected with a ValidationErrorException: a wildcard after **, a named
        /// file that is absent, and a first folder that does not exist.
        /// </summary>
        [Theory]
        [InlineData(@"updates\**\*", "It is not allowed to have any more wildcard folders after a recursive wildcard ('**') folder")]
        [InlineData(@"updates\1.9.0.config", "Could not find either file or directory named '1.9.0.config'")]
        [InlineData(@"missing\1.0.0.config", "Directory does not exist")]
        public void PatternErrorsStopTheRun(string pattern, string message)
        {
            using (var site = new TestSite())
            {
                site.Write(@"updates\1.0.0.config", TestSite.AddKey("u"));

                var error = Assert.Throws<ValidationErrorException>(() => site.Run("-p", pattern, "-a", "config"));

                Assert.Contains(message, error.Message);
            }
        }

        /// <summary>
        /// "1.0.10" precedes "1.0.2" as text, so the two orders give opposite key sequences.
        /// </summary>
        [Theory]
        [InlineData("version", "u2 u10")]
        [InlineData("alphabetical", "u10 u2")]
        public void FilesAreOrderedByVersionOrAlphabetically(string order, string keys)
        {
            using (var site = new TestSite())
            {
                site.Write(@"updates\1.0.10.config", TestSite.AddKey("u10"));
                site.Write(@"updates\1.0.2.config", TestSite.AddKey("u2"));

                site.Run("-p", "updates", "-a", "config", "-o", order);

                Assert.Equal(keys.Split(' '), site.Keys());
            }
        }

        /// <summary>
        /// release.config cannot be read as a version, and no key is left afterwards, so even
        /// 1.0.0.config is not applied once the folder holds a bad name.
        /// </summary>
        [Fact]
        public void AFileNameThatIsNoVersionIsAnError()
        {
            using (var site = new TestSite())
            {
                site.Write(@"updates\1.0.0.config", TestSite.AddKey("u"));
                site.Write(@"updates\release.config", TestSite.AddKey("r"));

                var error = Assert.Throws<ArgumentException>(() => site.Run("-p", "updates", "-a", "config"));

                Assert.Contains("File name must be a valid version number", error.Message);
                Assert.Empty(site.Keys());
            }
        }

        /// <summary>
        /// ZalteVikAllowedActions limits the requested actions unless -f is true: sql allowed with
        /// config asked gives nothing; forcing runs config anyway; allowed Config (capitalised)
        /// with sql,config asked keeps only config.
        /// </summary>
        [Theory]
        [InlineData("sql", "config", "false", "")]
        [InlineData("sql", "config", "true", "u")]
        [InlineData("Config", "sql,config", "false", "u")]
        public void AllowedActionsLimitTheRequestedOnesUnlessForced(string allowed, string action, string force, string keys)
        {
            using (var site = new TestSite("<add key=\"ZalteVikAllowedActions\" value=\"" + allowed + "\" />"))
            {
                site.Write(@"updates\1.0.0.config", TestSite.AddKey("u"));
                // Would stop the run for want of a connection string if sql were still allowed.
                site.Write(@"updates\1.0.0.sql", "SELECT 1");

                var output = site.Run("-p", "updates", "-a", action, "-f", force);

                // The nothing-to-do message appears exactly when no transform is expected to run.
                Assert.Equal(keys == "", output.Contains("Nothing to do, exiting.."));
                // The allowed-actions setting is itself an add element in appSettings, so it is
                // always the first key.
                Assert.Equal(new[] { "ZalteVikAllowedActions" }.Concat(keys.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)), site.Keys());
            }
        }

        [Fact]
        public void ProgramReturnsItsDocumentedExitCodes()
        {
            using (var site = new TestSite())
            {
                site.Write(@"updates\1.0.0.config", TestSite.AddKey("u"));
                // Main runs with the test's own working directory, so the updates folder is passed
                // as an absolute path.
                var updates = Path.Combine(site.Root, "updates").Replace('/', '\\');
                var error = Console.Error;
                var console = Console.Out;
                var output = new StringWriter();
                try
                {
                    Console.SetError(TextWriter.Null);
                    Console.SetOut(output);
                    // Expected codes: 1 when -s is left out, 1 for a missing site folder, 1 for a
                    // rejected pattern, 2 for an unknown action and 0 for a successful run.
                    Assert.Equal(1, Main("-p", updates));
                    Assert.Equal(1, Main("-p", updates, "-s", Path.Combine(site.Root, "nosite")));
                    Assert.Equal(1, Main("-p", updates + @"\**\*", "-s", site.SitePath));
                    Assert.Equal(2, Main("-p", updates, "-s", site.SitePath, "-a", "deploy"));
                    Assert.Equal(0, Main("-p", updates, "-s", site.SitePath, "-a", "config", "-d", "true"));
                }
                finally
                {
                    Console.SetError(error);
                    Console.SetOut(console);
                }

                // Only the last call applied the transform; the single key shows the failing calls
                // wrote nothing.
                Assert.Contains("Processed 1 files", output.ToString());
                Assert.Equal(new[] { "u" }, site.Keys());
            }
        }

        [Fact]
        public void AttachDebugStopsAtAnAssertionBeforeAnyWork()
        {
            // Trace.Listeners is process-wide, so the listener is removed in finally to keep other
            // tests unaffected.
            var listener = new FailingListener();
            Trace.Listeners.Add(listener);
            try
            {
                // The site folder does not exist, so any work would fail on its config instead.
                var error = Assert.Throws<InvalidOperationException>(() => new Deploy().Run(new Options { AttachDebugging = "true", SitePath = "nosite", ConfigName = "web.config" }));
                // The assertion message reaches the test as the exception thrown by
                // FailingListener.Fail.
                Assert.Equal("You can now attach me to debugger", error.Message);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        /// <summary>
        /// Calls the program's entry point by reflection with the given arguments and returns its
        /// exit code as an int.
        /// </summary>
        private static int Main(params string[] args)
        {
            return (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Turns a failed assertion into an InvalidOperationException carrying its message;
        /// ordinary trace writes are dropped.
        /// </summary>
        private class FailingListener : TraceListener
        {
            public override void Fail(string message, string detailMessage)
            {
                throw new InvalidOperationException(message);
            }

            public override void Write(string message) { }

            public override void WriteLine(string message) { }
        }
    }
}
