using System;
using System.IO;
using System.Text;

namespace ZalteVik.Sql
{
    /// <summary>
    /// Reads an optional validation query between --BEGINVALIDATINGQUERY and --ENDVALIDATINGQUERY
    /// markers at the top of a script.
    /// </summary>
    public class ScriptValidatorParser
    {
        private StreamReader _streamReader;
        private string _preValidatingQuery = @"--BEGINVALIDATINGQUERY";
        private string _postValidatingQuery = @"--ENDVALIDATINGQUERY";

        public ScriptValidatorParser(StreamReader streamReader)
        {
            if (streamReader == null)
                throw new ArgumentNullException("streamReader");

            _streamReader = streamReader;
        }

        /// <summary>
        /// Gets the pre-execution validation query
        /// </summary>
        /// <returns>A query string or null</returns>
        public virtual string GetValidationQuery()
        {
            // The reader advances as lines are consumed, so one parser instance handles one stream
            // once.
            StringBuilder sb = new StringBuilder();

            //Go through the lines on the file content
            var line = _streamReader.ReadLine();
            while (line != null)
            {
                // Is this a comment?
                if (line.StartsWith("--") || line.StartsWith("/*"))
                {
                    // Is this the opening of the validation query?
                    if (line.Trim().ToUpper() != _preValidatingQuery)
                    {
                        // Not the opening, continue with the next line
                        line = _streamReader.ReadLine();
                        continue;
                    }
                }

                // The first line that is neither a comment nor the opening marker means the script
                // has no validation query.
                if (line.Trim().ToUpper() != _preValidatingQuery)
                {
                    break; //Found no opening comment
                }

                //line is now the opening comment, now get the query
                while (line != null)
                {
                    line = _streamReader.ReadLine();

                    if (line == null)
                    {
                        break;
                    }

                    // Lines are trimmed and upper-cased before comparing, so marker case and
                    // surrounding spaces do not matter.
                    if (line.Trim().ToUpper() == _postValidatingQuery)
                    {
                        return sb.ToString();
                    }

                    // Blank lines are dropped, and every kept line ends with CRLF.
                    if (line.Length > 0)
                    {
                        sb.Append(line);
                        sb.Append("\r\n");
                    }
                }
                // A missing end marker still returns what was read up to the end of the stream,
                // possibly an empty string.
                return sb.ToString(); //end of stream
            }
            return null; //no validating query 
        }
    }
}
