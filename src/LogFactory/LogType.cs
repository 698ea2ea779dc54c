/*
 * Severity levels for log entries; the tests treat Error as failure.
 */
namespace MovieMaker.LogFactory
{
    public enum LogType
    {
        Info,
        Warn,
        Error
    }
}
