/*
 * Starts external programs, stops running processes by name and reads file and directory names
 * from an assembly's first module. Run reports its start and any failure through the given Logger.
 * With no logger, Run throws instead. KillProcess counts only the processes it actually stopped.
 */
using System;
using System.Reflection;
using Welronix.Log;
using System.IO;

namespace Welronix.Util
{
    public class ProcessUtil
    {
        public static void Run(String name, String workdir, String args, bool silent, bool waitForExit, Logger log)
        {
            if (log != null) log.Info("ProcessUtil.Run", "Starting, name=" + name + " wokrdir=" + workdir + " args=" + args + " silent=" + silent + " waitForExit=" + waitForExit);
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            try
            {
                p.StartInfo.FileName = name;
                p.StartInfo.WorkingDirectory = workdir;
                p.StartInfo.Arguments = args;
                p.StartInfo.CreateNoWindow = silent;
                p.Start();
                if (waitForExit) { p.WaitForExit(); }
            }
            catch(Exception e)
            {
                // With a logger the failure is only logged and Run returns normally. Without one,
                // a new exception carrying just the program name is thrown.
                if(log != null) log.Exception("ProcessUtil.Run", e.ToString());
                else throw new Exception("Run failed (" + name + ")");
            }

        }

        public static int KillProcess(String name)
        {
            // ProcessName has no extension, so "app.exe" becomes "app". Any name containing a dot
            // is cut at its last dot.
            String procName = name.IndexOf('.') >= 0 ? Path.GetFileNameWithoutExtension(name) : name;
            int killed = 0;
            foreach (var proc in System.Diagnostics.Process.GetProcesses())
                if (String.Equals(proc.ProcessName, procName))
                    try
                    {
                        proc.Kill();
                        killed++;
                        // The count grows only when Kill did not throw. Errors such as a process
                        // that has already exited are ignored, and each kill is followed by a 100
                        // ms pause.
                        System.Threading.Thread.Sleep(100);
                    }
                    catch (Exception)
                    { }
            return killed;
        }

        public static String GetAssemblyName(Assembly assembly)
        {
            // Module.Name is the file name including its extension, for example "Welronix.dll".
            return assembly.GetModules()[0].Name;
        }

        public static String GetAssemblyFullFilename(Assembly assembly)
        {
            return Path.GetFileName(assembly.GetModules()[0].FullyQualifiedName);
        }

        public static String GetAssemblyFilename(Assembly assembly)
        {
            return Path.GetFileNameWithoutExtension(Path.GetFileName(assembly.GetModules()[0].FullyQualifiedName));
        }

        public static String GetAssemblyDirectory(Assembly assembly)
        {
            return Path.GetDirectoryName(assembly.GetModules()[0].FullyQualifiedName);
        }
    }
}
