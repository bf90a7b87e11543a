/*
 * Supplies PowerShell script text and script analysis to the rest of the program. Core, proxy and
 * generator scripts are read from the CoreScripts folder once and then served from the shared
 * PowershellCacheProvider cache. GetPsCommandProxyScript first fills in missing proxy scripts for
 * stored command extensions by running the generator script, saves them, and caches the combined
 * text. Other methods run small scripts in new PowerShell instances to read function names,
 * parameters and object attributes, or inject functions that return requester details. Named
 * mutexes serialize file reads and proxy generation.
 */
using Galnelor.ValneLix.Core.Interfaces;
using Galnelor.ValneLix.Domain;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Text;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Galnelor.ValneLix.Domain.Data;
using Galnelor.ValneLix.Domain.Helpers;

namespace Galnelor.ValneLix.Core.Powershell
{
    public class PowershellHelper : IPowershellHelper
    {
        private readonly IRepository<PowershellCommandExtension> _PowershellCommandExtensionRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IApplicationHelper _applicationHelper;

        public PowershellHelper(IApplicationHelper applicationHelper, IRepository<PowershellCommandExtension> powershellCommandExtensionRepository, IUnitOfWork unitOfWork)
        {
            _applicationHelper = applicationHelper;
            _PowershellCommandExtensionRepository = powershellCommandExtensionRepository;
            _unitOfWork = unitOfWork;
        }

        public string GetIgapCoreScript()
        {
            var igapCoreModuleScript = System.IO.Path.Combine(_applicationHelper.CoreScripts, "IgapCore.psm1");
            return GetCachedScriptContent("IGAP_CORE_SCRIPT", igapCoreModuleScript);
        }

        public string GetIgapProxyScript()
        {
            var igapProxyScript = System.IO.Path.Combine(_applicationHelper.CoreScripts, "IgapPowershellProxy.ps1");
            return GetCachedScriptContent("IGAP_PROXY_SCRIPT", igapProxyScript);
        }

        /// <summary>
        /// Prefers a property whose name matches without regard to case, returning its value text,
        /// or empty when the value is null. Failing that, if the object has a script-defined
        /// ToString, it runs that script body in a new PowerShell instance and returns the first
        /// result; a script with no output makes the [0] index throw. Otherwise it uses the base
        /// object's ToString.
        /// </summary>
        public string GetObjectAttribute(string attributeName, PSObject output)
        {
            if (output.Properties.Any(p => string.Equals(p.Name, attributeName, StringComparison.CurrentCultureIgnoreCase)))
            {
                return output.Properties.First(
                 p => string.Equals(p.Name, attributeName, StringComparison.CurrentCultureIgnoreCase)).Value?.ToString() ?? string.Empty;
            }
            if (output.Methods.Any(m => m.Name == "ToString" && m is PSScriptMethod))
            {
                using (var powerShellInstance = PowerShell.Create())
                {
                    return powerShellInstance
                        .AddScript(((PSScriptMethod)output.Methods["ToString"]).Script.ToString())
                        .Invoke()[0].ToString();
                }
            }

            return output.BaseObject.ToString();
        }

        public string GetPowershellFunctionName(string command)
        {
            // Matches the keyword function in any case, then whitespace, a name and an opening
            // brace, and takes group 2 of the first match; for "Function Get-Foo {" the result is
            // "Get-Foo". Text with no such definition throws.
            if (Regex.IsMatch(command, @"(?i)\bfunction\b(\s)+(\b\S+\b)(\s)*{"))
            {
                return Regex.Matches(command, @"(?i)\bfunction\b(\s)+(\b\S+\b)(\s)*{")[0].Groups[2].Value;
            }
            throw new Exception("Could not extract the function name from the script.");
        }

        public List<string> GetPowershellFunctionParameters(string command)
        {
            var functionName = GetPowershellFunctionName(command);
            return GetPowershellFunctionParameters(command, functionName);
        }

        public List<string> GetPowershellFunctionParameters(string command, string functionName)
        {
            // Defines the function by running the script text through Invoke-Expression in
            // dot-source form, then lists Get-Command's parameter keys for functionName as
            // strings.
            using (var powerShellInstance = PowerShell.Create())
            {
                // Doubling each single quote keeps the script text intact inside the single-quoted
                // literal; for example, it's becomes it''s.
                var scripToExec = $". Invoke-Expression '{command.Replace("'", "''")}'";
                powerShellInstance.AddScript(scripToExec);
                powerShellInstance.Invoke();

                scripToExec = $"(Get-Command '{EscapeSingleQuoted(functionName)}').Parameters.Keys";
                powerShellInstance.AddScript(scripToExec);
                return
                     powerShellInstance.Invoke()
                                       .Select(output => output.BaseObject.ToString())
                                       .ToList();
            }
        }

        /// <summary>
        /// Gets the proxy script.
        /// </summary>
        /// <returns>Proxy script.</returns>
        public string GetPsCommandProxyScript()
        {
            // On a cache hit the stored text is returned without touching the repository; a miss
            // rebuilds the whole combined script.
            var proxyScript = PowershellCacheProvider.Instance.GetItem("POWERSHELL_COMMANDS_PROXY_SCRIPT");
            if (proxyScript == null)
            {
                // Runs first so extensions that had no ProxyScript get one generated and saved
                // before the texts are joined below.
                CreateProxyScripts();
                proxyScript = String.Empty;
                var dependencies = new List<string>();
                foreach (var powershellCommandExtension in _PowershellCommandExtensionRepository.GetAll())
                {
                    proxyScript += powershellCommandExtension.ProxyScript + "\r\n";
                    // Dependencies is comma-separated, and each distinct name is kept once in
                    // first-seen order, so "A,B" and "B,C" give A, B, C. Names are not trimmed, so
                    // "A, B" yields " B" as a separate entry.
                    if (!string.IsNullOrEmpty(powershellCommandExtension.Dependencies))
                    {
                        foreach (var dependency in powershellCommandExtension.Dependencies.Split(
                            new[] { ',' }))
                        {
                            if (!dependencies.Contains(dependency))
                            {
                                dependencies.Add(dependency);
                            }
                        }
                    }
                }
                var builder = new StringBuilder();
                foreach (var dependency in dependencies)
                {
                    builder.Append("[System.Reflection.Assembly]::LoadWithPartialName(\"" + dependency +
                                   "\")\r\n");
                }
                // The assembly-load lines go ahead of every proxy definition, so the assemblies
                // are loaded before the definitions that follow.
                proxyScript = builder.ToString() + proxyScript;
                PowershellCacheProvider.Instance.AddItem("POWERSHELL_COMMANDS_PROXY_SCRIPT", proxyScript.ToString());
            }

            return proxyScript.ToString();
        }

        /// <summary>
        /// Reads through the shared cache. On a miss, the file is read and its text is stored under
        /// cacheKey, so later hits for that key skip the disk.
        /// </summary>
        private string GetCachedScriptContent(string cacheKey, string scriptPath)
        {
            var coreScript = PowershellCacheProvider.Instance.GetItem(cacheKey);
            if (coreScript == null)
            {
                coreScript = GetScriptContent(scriptPath);
                PowershellCacheProvider.Instance.AddItem(cacheKey, coreScript.ToString());

            }
            return coreScript.ToString();
        }
        private string GetCachedScriptContent(string scriptPath)
        {
            // Uses the path's string hash as the cache key; string.GetHashCode is not guaranteed
            // to match across processes or runtimes.
            return GetCachedScriptContent(scriptPath.GetHashCode().ToString(), scriptPath);

        }

        public string GetProxyGeneratorScript()
        {
            var generatorPath = System.IO.Path.Combine(_applicationHelper.CoreScripts, "ProxyCommandGenerator.ps1");
            return GetCachedScriptContent(generatorPath);
        }

        /// <summary>
        /// A named mutex built from the path's hash makes readers of the same file wait for each
        /// other, including other processes that open the same name. The finally block releases it
        /// even when opening or reading throws, for example on a missing file.
        /// </summary>
        private static string GetScriptContent(string fileName)
        {
            var text = string.Empty;

            using (Mutex mutex = new Mutex(false, "FileRead_" + fileName.GetHashCode()))
            {
                mutex.WaitOne();
                try
                {
                    using (System.IO.FileStream fileStream = System.IO.File.Open(fileName, System.IO.FileMode.Open,System.IO.FileAccess.Read))
                    {
                        using (System.IO.StreamReader streamReader = new System.IO.StreamReader(fileStream))
                        {
                            text = streamReader.ReadToEnd();
                        }
                    }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
            return text;
        }

        /// <summary>
        /// Creates the proxy scripts.
        /// </summary>
        private void CreateProxyScripts()
        {
            // The named mutex lets only one caller at a time generate and save missing proxy
            // scripts. Only extensions whose ProxyScript is null or empty are regenerated, and all
            // updates are committed by the single SaveChanges after the loop.
            using (var mutex = new Mutex(false, "CreatePowershellProxyScripts"))
            {
                mutex.WaitOne();
                try
                {
                    foreach (var powershellCommandExtension in
                        _PowershellCommandExtensionRepository.Get(pce => string.IsNullOrEmpty(pce.ProxyScript)))
                    {
                        powershellCommandExtension.ProxyScript = GenerateProxyScript(powershellCommandExtension.CommandName, powershellCommandExtension.MutexName, powershellCommandExtension.Module);
                        _PowershellCommandExtensionRepository.Update(powershellCommandExtension);
                    }
                    _unitOfWork.SaveChanges();
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        private string GenerateProxyScript(String methodName, String mutexName, string moduleName = "")
        {
            // Added commands stay on the instance after Invoke, so the last Invoke runs the
            // generator script, any Import-Module and copy-command together. copy-command is
            // called with the mutex name and IncludeDynamic, and the text of the first output
            // object becomes the ProxyScript.
            var powerShell = PowerShell.Create();
            powerShell.AddScript(GetProxyGeneratorScript());
            powerShell.Invoke();
            if (!String.IsNullOrEmpty(moduleName))
            {
                powerShell.AddStatement().AddCommand("Import-Module").AddParameter("Name", moduleName);
                powerShell.Invoke();
            }

            PowerShell statement = powerShell.AddStatement().AddCommand("copy-command");
            statement.AddParameter("Command", methodName);
            statement.AddParameter("MutexName", mutexName);
            statement.AddParameter("IncludeDynamic");

            var output = powerShell.Invoke();

            // Any entry in the error stream fails generation, including non-terminating errors and
            // errors from earlier Invoke calls. Every error's exception text is joined with
            // newlines into the thrown message.
            if (powerShell.Streams.Error.Count > 0)
            {

                var strb = new StringBuilder();

                for (int i = 0; i < powerShell.Streams.Error.Count; i++)
                {
                    strb.Append(powerShell.Streams.Error.ElementAt(i).Exception + "\n");
                }

                throw new Exception($"An error ocurred during proxy command generation for {methodName},({moduleName}) :  {strb}");
            }

            // Indexing assumes that the last Invoke produced at least one object.
            var psObject = output[0];
            powerShell.Dispose();
            return psObject.ToString();
        }

        /// <summary>
        /// Only tokenizes the text without running it, so only syntax errors are found; every parse
        /// error message goes into the thrown exception, joined by line breaks.
        /// </summary>
        public void ValidatePowershellFunction(string command)
        {
            Collection<PSParseError> errors;
            PSParser.Tokenize(command, out errors);
            if (errors.Count > 0)
            {
                throw new Exception("Failed to validate PowerShell function\n\r" +
                                    string.Join("\n\r", errors.Select(e => e.Message)));
            }
        }

        /// <summary>
        /// Adds the global power shell replacement values.
        /// </summary>
        /// <param name="instance">The instance.</param>
        public void AddGlobalPowerShellReplacementValues(PowerShell instance)
        {
            // Each value is read once, when this method is called, and returned by a one-line
            // function as a single-quoted literal. Quotes inside the value are doubled, so O'Neil
            // becomes O''Neil rather than ending the literal.
            instance.AddScript("function get-APRequestingIPAddress{'" + EscapeSingleQuoted(requestingIPAddress()) + "'}");
            instance.AddScript("function get-APRequestingUserName{'" + EscapeSingleQuoted(requestingUserADName()) + "'}");
            instance.AddScript("function get-APRequestingMachineName{'" + EscapeSingleQuoted(requestingMachineName()) + "'}");
        }

        private static string EscapeSingleQuoted(string value)
        {
            // Turns null into empty, so a missing value gives an empty literal.
            return CodeGeneration.EscapeSingleQuotedStringContent(value ?? string.Empty);
        }

        /// <summary>
        /// Gets the AdName of requesting area.
        /// </summary>
        private string requestingUserADName()
        {
            // Any failure, such as having no current HTTP context outside a request, returns fixed
            // placeholder text instead of throwing.
            try
            {
                return HttpContext.Current.User.Identity.Name;
            }
            catch (Exception)
            {
                return "User name cannot be resolved";
            }

        }

        /// <summary>
        /// Gets the ip address for the remote request.
        /// </summary>
        private string requestingIPAddress()
        {
            try
            {

                return HttpContext.Current.Request.UserHostAddress;
            }
            catch (Exception)
            {
                return "IP Address cannot be resolved";
            }
        }

        /// <summary>
        /// Gets the machine name.
        /// </summary>
        private string requestingMachineName()
        {
            try
            {

                // Does a DNS lookup on whatever requestingIPAddress returns, placeholder text
                // included; any failure returns the machine-name placeholder.
                var hostEntry = Dns.GetHostEntry(requestingIPAddress());
                return hostEntry.HostName;
            }
            catch (Exception)
            {
                return "Machine name cannot be resolved.";
            }
        }
    }
}
