/*
 * Two-way string encryption; WorkflowHandler uses EncryptString on marked parameter values and
 * display names.
 */
namespace Galnelor.ValneLix.Core.Interfaces
{
    public interface IEncryption
    {
        string EncryptString(string parameterValue);

        string DecryptString(string parameterValue);
    }
}
