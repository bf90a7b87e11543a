using System;
using System.Diagnostics;

namespace RunCommand
{
    class Program
    {
        static void Main(string[] args)
        {
            String m_arg = "";
            // Starts at 1 because args[0] names the program to run.
            for (int i = 1; i < args.Length; i++)
            {
                if (!String.IsNullOrEmpty(args[i]))
                {
                    m_arg += args[i] + " ";
                }
            }

            Process p = new Process();
            p.StartInfo.FileName = args[0];
            // Trim drops the trailing separator left by the loop, so "a b " becomes "a b".
            p.StartInfo.Arguments = m_arg.Trim();
            p.Start();
            p.WaitForExit();
            Console.WriteLine(p.ExitCode);
        }
    }
}
