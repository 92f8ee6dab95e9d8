using IniParser;
using IniParser.Model.Configuration;
using IniParser.Parser;
using System.Text.RegularExpressions;

namespace ALLALIX.Core.ICD
{
    /// <summary>
    /// Uses a custom configuration to read ini file contents
    /// </summary>
    public class FileIniCustomDataParser
    {
        /// <summary>
        /// Gets a parser that will read ini files.
        /// </summary>
        public static FileIniDataParser GetParser()
        {
            // Create a new configuration where comments can have no leading spaces and
            // no spaces surround the assignment operator.
            var iniConfiguration = new IniParserConfiguration()
            {
                AssigmentSpacer = string.Empty, // no spaces for assignment operator
                CommentRegex = new Regex(@"^(;|#)(.*)") // ^ means to start from the beginning, ; and # means those characters which will respectively  starts a comments.
            };

            // Create a new parser with the configuration specified
            var iniParser = new IniDataParser(iniConfiguration);

            return new FileIniDataParser(iniParser);
        }
    }
}
