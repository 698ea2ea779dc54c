/*
 * Logging contract: a severity, a message and an optional exception.
 */
using System;

namespace MovieMaker.LogFactory.ITF
{
    public interface ILog
    {
        void Log(LogType type, string message, Exception exception = null);
    }
}
