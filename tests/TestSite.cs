using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CommandLine;
using Xunit;
using ZalteVik.Common;

// The runs change the working directory and the console, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalteVik.Tests
{
    /// <summary>
    /// A temporary folder holding a site (site\web.config with its connectionStrings in a
    /// configSource file) and update files, run through Deploy as Program runs it.
    /// </summary>
    public sealed class TestSite : IDisposable
    {
        public TestSite(string appSettings = "", string connectionStrings = "")
        {
            Root = Path.Combine(Path.GetTempPath(), "zaltevik-" + Guid.NewGuid().ToString("N"));
            Write(@"site\web.config", "<configuration><appSettings>" + appSettings + "</appSettings><connectionStrings configSource=\"connectionStrings.config\" /></configuration>");
            Write(@"site\connectionStrings.config", "<connectionStrings>" + connectionStrings + "</connectionStrings>");
        }

        public string Root { get; private set; }

        public string SitePath { get { return Path.Combine(Root, "site"); } }

        public void Write(string relativePath, string content)
        {
            var path = FullPath(relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        public string Read(string relativePath)
        {
            return File.ReadAllText(FullPath(relativePath));
        }

        private string FullPath(string relativePath)
        {
            return Path.Combine(Root, relativePath.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// A transform that appends an app setting with this key, so the keys show which
        /// transforms ran and in what order.
        /// </summary>
        public static string AddKey(string key)
        {
            return "<configuration xmlns:xdt=\"http://schemas.microsoft.com/XML-Document-Transform\"><appSettings><add key=\"" + key + "\" xdt:Transform=\"Insert\" /></appSettings></configuration>";
        }

        public string[] Keys()
        {
            return XDocument.Parse(Read(@"site\web.config")).Descendants("add").Select(a => (string)a.Attribute("key")).ToArray();
        }

        /// <summary>
        /// Parses the arguments like Program, with -s pointing at the site, and runs Deploy from
        /// the root folder; returns what it wrote to the console.
        /// </summary>
        public string Run(params string[] args)
        {
            Options options = null;
            Parser.Default.ParseArguments<Options>(args.Concat(new[] { "-s", SitePath })).WithParsed(parsed => options = parsed);
            Assert.NotNull(options);

            var output = new StringWriter();
            var console = Console.Out;
            var directory = Environment.CurrentDirectory;
            try
            {
                Console.SetOut(output);
                Environment.CurrentDirectory = Root;
                ConsoleOutput.Instance = new ConsoleOutput(bool.Parse(options.Debug));
                new Deploy().Run(options);
            }
            finally
            {
                Environment.CurrentDirectory = directory;
                Console.SetOut(console);
            }

            return output.ToString();
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
