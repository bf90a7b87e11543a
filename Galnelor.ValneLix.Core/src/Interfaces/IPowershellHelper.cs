/*
 * PowerShell helper contract: returning script text, reading a named attribute of a PSObject as a
 * string, extracting a function name and parameter names from command text, validating a function,
 * and adding global replacement values.
 */
namespace Galnelor.ValneLix.Core.Interfaces
{
    using System.Collections.Generic;
    using System.Management.Automation;

    public interface IPowershellHelper
    {
        string GetIgapCoreScript();

        string GetIgapProxyScript();

        string GetObjectAttribute(string attributeName, PSObject powerShellObject);

        string GetPowershellFunctionName(string command);

        List<string> GetPowershellFunctionParameters(string command);

        List<string> GetPowershellFunctionParameters(string command, string functionName);

        string GetPsCommandProxyScript();

        void ValidatePowershellFunction(string command);

        void AddGlobalPowerShellReplacementValues(PowerShell instance);
    }
}
