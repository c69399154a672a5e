using System;
using CommandLine;
using ZalteVik.Common;

namespace ZalteVik
{
    /// <summary>
    /// Exit codes: 0 or what Deploy returns on success, 1 for bad arguments or validation errors, 2
    /// for any other exception.
    /// </summary>
    public class Program
    {
        private static int Main(string[] args)
        {
            var options = new Options();

            if (Parser.Default.ParseArgumentsStrict(args, options))
            {
                try
                {
					// Init the OutputChannel to use
					ConsoleOutput.Instance = new ConsoleOutput(Boolean.Parse(options.Debug));
					
					// The output channel must be set first, since both catch blocks write through
					// ConsoleOutput.Instance.
					var deploy = new Deploy();
                    return deploy.Run(options);
                }
                catch (ValidationErrorException e)
                {
                    ConsoleOutput.Instance.WriteLineError(e.Message);
                    return 1;
                }
                catch (Exception e)
                {
                    ConsoleOutput.Instance.WriteLineError("");
                    ConsoleOutput.Instance.WriteLineError("ZalteVik was stopped due to an exception, more details:");
                    ConsoleOutput.Instance.WriteLineError("");
                    ConsoleOutput.Instance.WriteLineError(e.ToString());
                    return 2;
                }
            }
            // ParseArgumentsStrict fails on bad or missing required arguments and returns 1 here.
            return 1;
        }
    }
}
