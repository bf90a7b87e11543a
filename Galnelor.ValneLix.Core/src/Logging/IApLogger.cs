/*
 * Logger for error and info messages; the exception overload's message defaults to empty.
 */
namespace Galnelor.ValneLix.Core.Logging
{
    using System;

    public interface IApLogger
    {
        void Error(string message);

        void Error(Exception exception, string message = "");

        void Info(string message);
    }
}
