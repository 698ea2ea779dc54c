/*
 * Console driver for the update check. It compares the version given as the first argument with
 * the feed and prints the result, description, version text and upgrade notes. Only when an update
 * is needed does it attach progress, completion and error handlers, start the download, and wait
 * until the download stops. An optional second argument "cancel" stops the download at its first
 * progress report.
 */
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.UpdateService;
using System;
using System.Threading;

namespace Example
{
    /// <summary>
    /// Writes one console line per entry; with no exception, exception?.Message is null, so the
    /// line ends after the message.
    /// </summary>
    internal sealed class ConsoleLog : ILog
    {
        public void Log(LogType type, string message, Exception exception = null)
        {
            Console.WriteLine($"[{type}] {message} {exception?.Message}");
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Example.exe runVersion [cancel]
        /// </summary>
        private static void Main(string[] args)
        {
            // args[0] must be present and in a format Version accepts, such as "1.5.0", or the
            // program throws before any check.
            var logic = new CheckingUpdateLogic(new ConsoleLog());
            var isNeedUpdate = logic.IsCheckUpdate(new Version(args[0]));
            Console.WriteLine(isNeedUpdate);
            Console.WriteLine(logic.UpdateDescription);
            Console.WriteLine(logic.UpdateVersionDisPlayStr);
            logic.UpgradeInfos.ForEach(Console.WriteLine);
            if (!isNeedUpdate)
            {
                return;
            }
            var cancel = args.Length > 1 && args[1] == "cancel";
            // The handlers are attached before HttpDownLoadFile starts the download, so the first
            // progress report already reaches them; with "cancel", every report calls
            // CancelDownLoad.
            logic.ReportProcess += percentage =>
            {
                Console.WriteLine($"{percentage}%");
                if (cancel)
                {
                    logic.CancelDownLoad();
                }
            };
            logic.FullyDownloaded += (path, e) => Console.WriteLine(path);
            logic.DownLoadError += exception => Console.WriteLine(exception.Message);
            logic.HttpDownLoadFile();
            // Keeps Main from returning while IsDownLoading is true, polling every 100 ms.
            while (logic.IsDownLoading)
            {
                Thread.Sleep(100);
            }
        }
    }
}
