/*
 * Exception type that carries no message or data of its own.
 */
namespace Galnelor.ValneLix.Core.Exceptions
{
    using System;

    public class PowerShellWebserviceNotFoundException : Exception
    {
        public PowerShellWebserviceNotFoundException()
        {
        }
    }
}
