/*
 * Expands {{name:arg:arg}} placeholders in a string by calling delegates registered under those
 * names and putting their string results in place of the placeholders. RegisterCommand fills a
 * name-to-delegate map that must be populated before ParseString runs. ParseString applies the
 * pattern in repeated passes, because a result may contain new placeholders, and stops once a pass
 * changes nothing. runCommand converts the captured text arguments to the delegate's parameter
 * types and invokes it. Results can be URL-encoded, except those matching the linked-parameter tag
 * pattern.
 */
namespace Galnelor.ValneLix.Domain
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Web;

    public class Parser
    {
        /// <summary>
        /// Null until set; the RegEx getter then falls back to the default pattern.
        /// </summary>
        private string regEx;

        /// <summary>
        /// Represents the times that the string should be parsed
        /// This is a fail safe to prevent an endless loop that may occur
        /// due to certain conditions within the string which are likly to occur too
        /// e.g. {{date:now}} the command date will return a string of the {{Command:Parameter}}
        /// syntax that may again rough a looped replacement until the RepeatParsing is reached.
        /// </summary>
        public int RepeatParsing
        {
            get;
            set;
        }

        public string RegEx
        {
            get
            {
                // Default pattern: two opening braces, a name without ':' or '}', then zero or
                // more ':'-prefixed parameters of at least one character each, free of ':', '{'
                // and '}' unless the colon is written as \:. For {{add:1:2}}, functionName is add
                // and the parameter group captures 1 and 2. A replacement pattern must keep both
                // named groups, or no command is found.
                return regEx ?? @"\{\{(?<functionName>([^:\}]|(\\:))+)(:(?<parameter>((\\:)|[^:{}])+))*\}\}";
            }

            set
            {
                // Assigning null restores the default pattern.
                regEx = value;
            }
        }

        public void RegisterCommand(string name, Delegate command)
        {
            // Names are compared case-sensitively; registering the same name twice throws
            // ArgumentException.
            Commands.Add(name, command);
        }

        private Dictionary<string, Delegate> Commands { get; } = new Dictionary<string, Delegate>();

        /// <summary>
        /// Same shape as the default pattern, except that parameters may be empty, so {{name:}}
        /// matches here but not with RegEx.
        /// </summary>
        public readonly string ParameterVerificationRegEx = @"\{\{(?<functionName>([^:\}]|(\\:))+)(:(?<parameter>((\\:)|[^:{}])*))*\}\}";

        public Parser()
        {
            RepeatParsing = 10;
        }

        public string ParseString(string str)
        {
            return ParseString(str, false);
        }

        public string ParseString(string str, bool urlEncodeResult)
        {
            // Null and empty input both return an empty string, never null.
            if (string.IsNullOrEmpty(str))
                return string.Empty;
            // The pattern is read once per call, so a change to RegEx affects only later calls.
            Regex regEx = new Regex(RegEx);
            // Each pass replaces every match once; with RepeatParsing at 0 or below, the input
            // comes back unchanged.
            for (int i = 0; i < RepeatParsing; i++)
            {
                // This limit is separate from RepeatParsing: above 10, the eleventh pass throws;
                // at 10 or below, the loop just ends and returns whatever expansion it reached.
                if (i == 10)
                {
                    throw new Exception("Too much recursion. Parser called 10 times on the same string.");
                }

                if (regEx.IsMatch(str))
                {
                    string beforeEval = str;
                    str = regEx.Replace(str, (m) =>
                    {
                        string functionName = m.Groups["functionName"].Value;
                        // Each capture of the repeated parameter group becomes one argument with
                        // \: turned into a colon, so {{f:a\:b:c}} gives the arguments a:b and c.
                        List<string> args = m.Groups["parameter"].Captures.Cast<Capture>().Select(c => c.Value.Replace("\\:", ":")).ToList();
                        // Unregistered names stay as written, which lets the unchanged-text check
                        // end the loop.
                        if (!Commands.ContainsKey(functionName))
                            return m.Value;
                        var result = runCommand(functionName, args);
                        if (urlEncodeResult)
                        {
                            // A result such as {{wpo:12:3}} matches the tag pattern and is kept
                            // verbatim.
                            if (!IsLinkedParameterTag(result))
                            {
                                result = HttpUtility.UrlEncode(result);
                            }
                        }
                        return result;
                    });

                    // No registered command changed anything, so further passes would produce the
                    // same text.
                    if (str == beforeEval)
                        break;
                }
                else
                {
                    break;
                }
            }

            return str;
        }

        private bool IsLinkedParameterTag(string result)
        {
            // Matches two '[' or '{', then wp with an optional o or d, two digit runs split by ':'
            // or ';', an optional separator and word characters, then two ']' or '}'; a match
            // anywhere in the result counts.
            Regex regEx = new Regex(@"[\[\{]{2}wp[od]?[:;](\d+)[:;](\d+)[:;]?(?:\w*)[\]\}]{2}");
            return regEx.IsMatch(result);
        }

        private string runCommand(string functionName, List<string> args)
        {
            // Returns the bare name when nothing is registered under it; ParseString checks for
            // this first.
            if (!Commands.ContainsKey(functionName))
                return functionName;

            Delegate function = Commands[functionName];

            var convertedParams = new object[args.Count];
            // Arguments are matched to parameters by position; more arguments than parameters
            // throws IndexOutOfRangeException.
            ParameterInfo[] expectedParams = function.Method.GetParameters();
            for (var i = 0; i < args.Count; i++)
            {
                // The en-US culture fixes number parsing, so 1.5 reads as one and a half for a
                // double parameter on any machine; text that cannot be converted throws.
                convertedParams[i] = Convert.ChangeType(args[i], expectedParams[i].ParameterType, CultureInfo.GetCultureInfo("en-US"));
            }

            try
            {
                // The delegate must return a string or null, or the cast fails.
                return (string)function.DynamicInvoke(convertedParams);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the command's own exception instead of the reflection wrapper.
                throw e.InnerException;
            }
        }
    }
}
