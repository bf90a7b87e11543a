/*
 * Runs the program named by the first argument with the remaining non-empty arguments, each
 * re-quoted and joined by spaces into one argument string, then waits for it to exit and prints
 * its exit code.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace RunCommand
{
    class Program
    {
        static void Main(string[] args)
        {
            String m_arg = "";
            // Starts at 1 because args[0] is the program to run.
            for (int i = 1; i < args.Length; i++)
            {
                if (!String.IsNullOrEmpty(args[i]))
                {
                    m_arg += QuoteArgument(args[i]) + " ";
                }
            }

            Process p = new Process();
            p.StartInfo.FileName = args[0];
            p.StartInfo.Arguments = m_arg.Trim();
            p.Start();
            p.WaitForExit();
            Console.WriteLine(p.ExitCode);
        }

        private static string QuoteArgument(string arg)
        {
            // Arguments with no whitespace or double quote pass through unchanged.
            if (arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
                return arg;
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes before a quote are doubled plus one so the quote stays literal, e.g.
                // a\"b becomes "a\\\"b".
                if (c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
