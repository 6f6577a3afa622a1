/*
 * Declares logging at four levels, with errors taken either as text or as an exception.
 */
using System;

namespace Zenlatro.Common.Interfaces
{
    public interface ILogger
    {
        void Error(string errorMessage);

        void Warning(string warningMessage);

        void Info(string infoText);

        void Debug(string debugMessage);

        void Error(Exception exception);
    }
}
