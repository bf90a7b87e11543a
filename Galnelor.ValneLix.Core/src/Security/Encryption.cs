/*
 * Encrypts and decrypts strings with PowerShell's SecureString cmdlets. With no key given, these
 * use Windows DPAPI for the current user, so encrypted text is normally readable only by the same
 * account on the same machine. Both methods return null, empty or whitespace input unchanged.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using Galnelor.ValneLix.Core.Interfaces;

namespace Galnelor.ValneLix.Core.Security
{
    public class Encryption : IEncryption
    {
        public string DecryptString(string value)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            using (var powerShellInstance = PowerShell.Create())
            {
                // Escapes the encrypted text into a single-quoted literal, turns it back into a
                // SecureString, and reads the plain text through a credential with a placeholder
                // user name.
                var powerShellScript = $"(New-Object System.Management.Automation.PsCredential(\"dummy\", ('{CodeGeneration.EscapeSingleQuotedStringContent(value)}' | ConvertTo-SecureString))).GetNetworkCredential().Password";
                powerShellInstance.AddScript(powerShellScript);
                var powerShellOutput = powerShellInstance.Invoke();
                if (powerShellInstance.HadErrors)
                {
                    // Any error throws, with the first error's exception as the inner exception;
                    // no output returns the input unchanged.
                    throw new InvalidOperationException("The value could not be decrypted.", powerShellInstance.Streams.Error.FirstOrDefault()?.Exception);
                }
                return powerShellOutput.Any() ? (powerShellOutput.First()).ToString() : value;
            }
        }

        public string EncryptString(string value)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            using (var runSpace = RunspaceFactory.CreateRunspace())
            {
                runSpace.Open();
                var pipeline = runSpace.CreatePipeline();
                var command = new Command("ConvertTo-SecureString");
                // ConvertTo-SecureString needs Force together with AsPlainText to accept plain
                // input; the next command serializes the SecureString to encrypted text.
                command.Parameters.Add("force");
                command.Parameters.Add("AsPlainText");
                command.Parameters.Add("String", value);
                pipeline.Commands.Add(command);
                command = new Command("ConvertFrom-SecureString");
                pipeline.Commands.Add(command);
                return pipeline.Invoke().First().ToString();
            }
        }
    }
}
