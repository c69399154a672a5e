/*
 * Parses the arguments into Options and, if that succeeds, sets up console output and runs Deploy,
 * whose result becomes the exit code. A validation error ends with exit code 1 and only its
 * message; any other exception ends with exit code 2 and its full details.
 */
using System;
using CommandLine;
using ZalteVik.Common;

namespace ZalteVik
{
    public class Program
    {
        private static int Main(string[] args)
        {
            Options options = null;
            // WithParsed runs only when parsing succeeds, so options stays null on bad input.
            Parser.Default.ParseArguments<Options>(args).WithParsed(parsed => options = parsed);

            if (options != null)
            {
                try
                {
					// Init the OutputChannel to use
					ConsoleOutput.Instance = new ConsoleOutput(Boolean.Parse(options.Debug));
					
					var deploy = new Deploy();
                    return deploy.Run(options);
                }
                catch (ValidationErrorException e)
                {
                    ConsoleOutput.Instance.WriteLineError("{0}", e.Message);
                    return 1;
                }
                catch (Exception e)
                {
                    ConsoleOutput.Instance.WriteLineError("");
                    ConsoleOutput.Instance.WriteLineError("ZalteVik was stopped due to an exception, more details:");
                    ConsoleOutput.Instance.WriteLineError("");
                    ConsoleOutput.Instance.WriteLineError("{0}", e.ToString());
                    return 2;
                }
            }
            // ParseArguments prints the errors and usage on bad or missing required arguments; 1 is returned here.
            return 1;
        }
    }
}
