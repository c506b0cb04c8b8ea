/*
 * Logging contract where errors and warnings may carry an exception and other levels take text
 * only.
 */
using System;
namespace Velnovio.Logging
{
    public interface ILogger
    {
        void Error(string message, Exception ex);
        void Error(string message);
        void Warn(string message, Exception ex);
        void Warn(string message);
        void Info(string message);
        void Debug(string message);
    }
}
