/*
 * Writes formatted messages to standard output, or to standard error for errors, and prints debug
 * messages only when the instance was built with debug on. The shared Instance is created lazily
 * with debug off unless a caller assigns one first.
 */
using System;

namespace ZalteVik.Common
{
    public class ConsoleOutput
    {
        public ConsoleOutput(bool debug)
        {
            _debug = debug;
        }

        private bool _debug;

        private static ConsoleOutput _instance;
        public static ConsoleOutput Instance
        {
            get 
            {
                if (_instance == null)
                {
                    _instance = new ConsoleOutput(false);
                }

                return _instance;
            }
            set { _instance = value; }
        }


        public void WriteLineInfo(string format, params object[] arg)
        {
            Console.WriteLine(format, arg);
        }

        public void WriteLineError(string format, params object[] arg)
        {
            Console.Error.WriteLine(format, arg);
        }

        /// <summary>
        /// Silently drops the message when debug is off.
        /// </summary>
        public void WriteLineDebug(string format, params object[] arg)
        {
            if (_debug)
            {
                Console.WriteLine(format, arg);
            }
        }        
    }
}
