// Part of the stand-in for the PowerShell engine (System.Management.Automation): runs statements in
// the PowerShell command line pwsh (the dotnet tool of the checkout's .config/dotnet-tools.json, else
// pwsh on the PATH) and brings back output objects, error records and a terminating error.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Web.Script.Serialization;

namespace System.Management.Automation
{
    internal static class PwshHost
    {
        // Runs the statements dot-sourced in one scope, keeps error records apart from the output,
        // and writes everything as JSON to the result file.
        private const string Wrapper = @"$ErrorActionPreference = 'Continue'
Set-Location -LiteralPath __CWD__
function __smaValue($value) {
    if ($null -eq $value) { return $null }
    @{ Type = $value.GetType().FullName; Text = [System.Convert]::ToString($value, [System.Globalization.CultureInfo]::InvariantCulture) }
}
function __smaObject($object) {
    if ($null -eq $object) { return $null }
    $properties = @(foreach ($property in $object.psobject.Properties) { $value = $null; try { $value = __smaValue $property.Value } catch { }; @{ Name = $property.Name; Value = $value } })
    $methods = @(foreach ($method in $object.psobject.Methods) { @{ Name = $method.Name; Script = $(if ($method -is [System.Management.Automation.PSScriptMethod]) { $method.Script.ToString() } else { $null }) } })
    @{ Text = $object.psobject.ToString(); Base = (__smaValue $object.psobject.BaseObject); Properties = $properties; Methods = $methods }
}
$__smaOutput = [System.Collections.Generic.List[object]]::new()
$__smaErrors = [System.Collections.Generic.List[string]]::new()
$__smaStop = $null
try {
    . {
__STATEMENTS__
    } 2>&1 | ForEach-Object { if ($_ -is [System.Management.Automation.ErrorRecord]) { $__smaErrors.Add($_.Exception.Message) } else { $__smaOutput.Add((__smaObject $_)) } }
} catch { $__smaStop = $_.Exception.Message }
ConvertTo-Json -InputObject @{ Output = $__smaOutput.ToArray(); Errors = $__smaErrors.ToArray(); Stop = $__smaStop } -Depth 10 -Compress | Set-Content -LiteralPath __RESULT__ -Encoding utf8
";

        internal static PwshResult Run(IEnumerable<IEnumerable<Command>> statements)
        {
            var scriptFile = Path.Combine(Path.GetTempPath(), "sma-" + Guid.NewGuid().ToString("N") + ".ps1");
            var resultFile = Path.ChangeExtension(scriptFile, ".json");
            try
            {
                var script = Wrapper
                    .Replace("__CWD__", Literal(Environment.CurrentDirectory))
                    .Replace("__RESULT__", Literal(resultFile))
                    .Replace("__STATEMENTS__", string.Join("\n", statements.Where(s => s.Any()).Select(s => string.Join(" | ", s.Select(CommandText)))));
                File.WriteAllText(scriptFile, script, new UTF8Encoding(true));
                string stderr = RunPwsh(scriptFile);
                if (!File.Exists(resultFile))
                {
                    throw new InvalidOperationException("pwsh did not run the script: " + stderr);
                }
                return PwshResult.FromJson(File.ReadAllText(resultFile, Encoding.UTF8));
            }
            finally
            {
                File.Delete(scriptFile);
                File.Delete(resultFile);
            }
        }

        private static string CommandText(Command command)
        {
            var text = new StringBuilder(command.IsScript
                ? ". ([scriptblock]::Create(" + Literal(command.CommandText) + "))"
                : "& " + Literal(command.CommandText));
            foreach (var parameter in command.Parameters)
            {
                text.Append(" -").Append(parameter.Name);
                if (!parameter.IsSwitch)
                {
                    text.Append(":").Append(Literal(parameter.Value));
                }
            }
            return text.ToString();
        }

        /// <summary>A PowerShell literal: numbers keep their type, anything else goes as its text.</summary>
        private static string Literal(object value)
        {
            if (value == null)
            {
                return "$null";
            }
            if (value is bool)
            {
                return (bool)value ? "$true" : "$false";
            }
            var text = "'" + CodeGeneration.EscapeSingleQuotedStringContent(Convert.ToString(value, CultureInfo.InvariantCulture)) + "'";
            return IsSimple(value.GetType()) && !(value is string) ? "([" + value.GetType().FullName + "]" + text + ")" : text;
        }

        private static bool IsSimple(Type type)
        {
            var code = Type.GetTypeCode(type);
            return (code >= TypeCode.Boolean && code <= TypeCode.Decimal) || code == TypeCode.String;
        }

        private static string RunPwsh(string scriptFile)
        {
            var arguments = "-NoProfile -NonInteractive -File \"" + scriptFile + "\"";
            var manifestFolder = FindToolManifest(Environment.CurrentDirectory) ?? FindToolManifest(AppDomain.CurrentDomain.BaseDirectory);
            var info = manifestFolder != null
                ? new ProcessStartInfo("dotnet", "tool run pwsh -- " + arguments) { WorkingDirectory = manifestFolder }
                : new ProcessStartInfo("pwsh", arguments);
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (var process = Process.Start(info))
            {
                process.StandardInput.Close();
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEnd();
                stdout.Wait();
                process.WaitForExit();
                return stderr;
            }
        }

        private static string FindToolManifest(string folder)
        {
            for (var dir = folder; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
            {
                if (File.Exists(Path.Combine(dir, ".config", "dotnet-tools.json")))
                {
                    return dir;
                }
            }
            return null;
        }

        internal static object Value(object json)
        {
            var value = json as IDictionary<string, object>;
            if (value == null)
            {
                return null;
            }
            var text = (string)value["Text"];
            var type = Type.GetType((string)value["Type"]);
            if (type == null || !IsSimple(type))
            {
                return text;
            }
            return type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    internal sealed class PwshResult
    {
        internal Collection<PSObject> Output { get; } = new Collection<PSObject>();

        internal List<ErrorRecord> Errors { get; } = new List<ErrorRecord>();

        internal string Stop { get; private set; }

        internal static PwshResult FromJson(string json)
        {
            var root = (IDictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json.TrimStart('\uFEFF'));
            var result = new PwshResult { Stop = (string)root["Stop"] };
            foreach (IDictionary<string, object> output in Items(root["Output"]))
            {
                result.Output.Add(output == null ? null : new PSObject(
                    (string)output["Text"],
                    PwshHost.Value(output["Base"]),
                    Items(output["Properties"]).Cast<IDictionary<string, object>>().Select(p => new PSPropertyInfo((string)p["Name"], PwshHost.Value(p["Value"]))),
                    Items(output["Methods"]).Cast<IDictionary<string, object>>().Select(m => m["Script"] == null
                        ? new PSMethodInfo((string)m["Name"])
                        : new PSScriptMethod((string)m["Name"], (string)m["Script"]))));
            }
            result.Errors.AddRange(Items(root["Errors"]).Select(e => new ErrorRecord(new RuntimeException((string)e))));
            return result;
        }

        private static IEnumerable<object> Items(object json)
        {
            return json == null ? Enumerable.Empty<object>() : ((IEnumerable)json).Cast<object>();
        }

        internal void ThrowIfStopped()
        {
            if (Stop != null)
            {
                throw new RuntimeException(Stop);
            }
        }
    }
}
