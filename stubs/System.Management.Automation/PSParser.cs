// Stand-in for the PowerShell engine's parser API (System.Management.Automation.PSParser and
// System.Management.Automation.Language.CodeGeneration): tokenizing is handed to the PowerShell
// command line pwsh, which returns the tokens and the parse errors.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Text;

namespace System.Management.Automation
{
    public static class PSParser
    {
        /// <summary>Splits the script into tokens; syntax errors come back in errors. The script is not run.</summary>
        public static Collection<PSToken> Tokenize(string script, out Collection<PSParseError> errors)
        {
            // The script goes as a parameter, quoted by PwshHost like any other value.
            var tokenize = new Command(
                "param($Script)\n" +
                "$tokenizeErrors = $null\n" +
                "foreach ($token in [System.Management.Automation.PSParser]::Tokenize($Script, [ref]$tokenizeErrors)) " +
                "{ [pscustomobject]@{ Content = $token.Content; Type = [string]$token.Type; Start = $token.Start; Length = $token.Length } }\n" +
                "foreach ($tokenizeError in $tokenizeErrors) { [pscustomobject]@{ Message = $tokenizeError.Message } }",
                true);
            tokenize.Parameters.Add("Script", script);
            var result = PwshHost.Run(new[] { new[] { tokenize } });
            result.ThrowIfStopped();
            var tokens = new Collection<PSToken>();
            errors = new Collection<PSParseError>();
            foreach (var output in result.Output)
            {
                if (output.Properties["Message"] != null)
                {
                    errors.Add(new PSParseError((string)output.Properties["Message"].Value));
                }
                else
                {
                    tokens.Add(new PSToken(
                        (string)output.Properties["Content"].Value,
                        (string)output.Properties["Type"].Value,
                        Convert.ToInt32(output.Properties["Start"].Value),
                        Convert.ToInt32(output.Properties["Length"].Value)));
                }
            }
            return tokens;
        }
    }

    public sealed class PSToken
    {
        internal PSToken(string content, string type, int start, int length)
        {
            Content = content;
            Type = type;
            Start = start;
            Length = length;
        }

        public string Content { get; }

        /// <summary>The token kind's name, e.g. "Keyword", "CommandArgument", "GroupStart".</summary>
        public string Type { get; }

        public int Start { get; }

        public int Length { get; }
    }

    public sealed class PSParseError
    {
        internal PSParseError(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}

namespace System.Management.Automation.Language
{
    public static class CodeGeneration
    {
        /// <summary>Doubles every character PowerShell reads as a single quote, so the value can sit inside '...'.</summary>
        public static string EscapeSingleQuotedStringContent(string value)
        {
            var builder = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                builder.Append(c);
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201a' || c == '\u201b')
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }
    }
}
