/*
 * xUnit tests for CheckingUpdateLogic against a local HttpListener that serves byte arrays from a
 * shared path map and answers 404 for any other path. Each test publishes a feed at /update.ini
 * through CheckUpdate and asserts the IsCheckUpdate result. It then checks the description,
 * numbered upgrade notes, Japanese text, replacement of an older installer with progress up to
 * 100, cancellation at the first progress report, or a 404 download. TestLog lets tests wait for
 * an error entry when no event is expected.
 */
using MovieMaker.Common.Utls;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MovieMaker.UpdateService.Tests
{
    public class CheckingUpdateLogicTests
    {
        private const string Url = "http://127.0.0.1:8766/";
        /// <summary>
        /// The feed has a [free] section with the latest version and installer URL, plus
        /// per-language notes that are split on "&lt;br/&gt;" and numbered, e.g. "Faster
        /// export&lt;br/&gt;New effects" becomes "1.Faster export", "2.New effects".
        /// </summary>
        private const string Feed = "[free]\nLatestVersion=2.0.0\nCheckUpdateDownLoadUrl=" + Url + "setup.exe\n[UpgradeInfo]\nen=Faster export<br/>New effects\nja=書き出しの高速化<br/>新しい効果\n";
        /// <summary>
        /// 20000 bytes whose values repeat 0 to 255, so a byte-exact comparison shows truncation or
        /// a leftover older file.
        /// </summary>
        private static readonly byte[] Installer = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
        /// <summary>
        /// Shared by all tests; each CheckUpdate call overwrites "/update.ini", which relies on
        /// xUnit running the tests of one class one after another.
        /// </summary>
        private static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

        static CheckingUpdateLogicTests()
        {
            // The static constructor starts the listener once per test run, and its loop serves
            // requests on a background task for the whole run.
            var listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    var response = context.Response;
                    try
                    {
                        // The map is keyed by absolute path, so "/missing.exe" is not found and
                        // gets a 404 with no body.
                        if (Files.TryGetValue(context.Request.Url.AbsolutePath, out var body))
                        {
                            response.ContentLength64 = body.Length;
                            response.OutputStream.Write(body, 0, body.Length);
                        }
                        else
                        {
                            response.StatusCode = 404;
                        }
                        response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            Files["/setup.exe"] = Installer;
        }

        private sealed class TestLog : ILog
        {
            /// <summary>
            /// Set by the first Error entry; tests wait on it to learn that the logic gave up when
            /// no event is raised.
            /// </summary>
            public readonly ManualResetEventSlim Failed = new ManualResetEventSlim();

            public void Log(LogType type, string message, Exception exception = null)
            {
                if (type == LogType.Error)
                {
                    Failed.Set();
                }
            }
        }

        /// <summary>
        /// Publishes the given feed, checks IsCheckUpdate against the expected value and returns
        /// the logic for further asserts.
        /// </summary>
        private static CheckingUpdateLogic CheckUpdate(string feed, string runVersion, TestLog log, bool expected)
        {
            Files["/update.ini"] = Encoding.UTF8.GetBytes(feed);
            var logic = new CheckingUpdateLogic(log);
            Assert.Equal(expected, logic.IsCheckUpdate(new Version(runVersion)));
            return logic;
        }

        [Fact]
        public void IsCheckUpdate_NewerFeedIsDetected_EqualIsLatest()
        {
            // Version 1.5.0 is older than the feed's 2.0.0, so an update is expected.
            var logic = CheckUpdate(Feed, "1.5.0", new TestLog(), true);
            Assert.Equal("A new version (2.0.0) is available.", logic.UpdateDescription);
            Assert.Equal(new[] { "1.Faster export", "2.New effects" }, logic.UpgradeInfos);

            // Equal versions give false and the "latest version" text.
            logic = CheckUpdate(Feed, "2.0.0", new TestLog(), false);
            Assert.Equal("You are using the latest version.", logic.UpdateDescription);
        }

        [Fact]
        public void IsCheckUpdate_FeedWithoutSection_GivesFalseAndLogsError()
        {
            var log = new TestLog();
            // Renaming the section leaves no [free] section, so the check must return false and
            // log an error.
            CheckUpdate(Feed.Replace("[free]", "[pro]"), "1.0.0", log, false);
            Assert.True(log.Failed.IsSet);
        }

        [Fact]
        public void IsCheckUpdate_JapaneseUICulture_UsesJapaneseTextAndUpgradeInfo()
        {
            var culture = Thread.CurrentThread.CurrentUICulture;
            // Switches to ja-JP so that LanguageLoader picks "ja"; the finally block restores the
            // culture because the thread is reused by other tests.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
            try
            {
                var logic = CheckUpdate(Feed, "1.0.0", new TestLog(), true);
                Assert.Equal("新しいバージョン（2.0.0）が見つかりました。", logic.UpdateDescription);
                Assert.Equal(new[] { "1.書き出しの高速化", "2.新しい効果" }, logic.UpgradeInfos);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void HttpDownLoadFile_ReplacesInstallerReportsProgressAndRaisesFullyDownloaded()
        {
            var logic = CheckUpdate(Feed, "1.0.0", new TestLog(), true);
            // The expected file name combines the feed section and version; the "older" content
            // written here must be fully replaced.
            var installer = Path.Combine(PathUtils.DownLoadPath, "mmm-free-2.0.0.exe");
            File.WriteAllText(installer, "older");
            var percentages = new List<int>();
            object downloaded = null;
            logic.ReportProcess += percentages.Add;
            logic.FullyDownloaded += (path, e) => downloaded = path;

            logic.HttpDownLoadFile();
            // Waits up to 10 seconds for the download to stop.
            Assert.True(SpinWait.SpinUntil(() => !logic.IsDownLoading, 10000));

            Assert.Equal(installer, downloaded);
            Assert.Equal(installer, logic.FullyDownLoadPath);
            Assert.Equal(100, percentages.Last());
            Assert.Equal(Installer, File.ReadAllBytes(installer));
        }

        [Fact]
        public void CancelDownLoad_AtFirstProgress_LeavesNoFileAndRaisesNoEvent()
        {
            var log = new TestLog();
            // Version 3.0.0 gives a different installer name from the one the other download test
            // leaves in the folder.
            var logic = CheckUpdate(Feed.Replace("2.0.0", "3.0.0"), "1.0.0", log, true);
            var before = Directory.GetFiles(PathUtils.DownLoadPath);
            var raised = false;
            logic.ReportProcess += percentage => logic.CancelDownLoad();
            logic.FullyDownloaded += (path, e) => raised = true;
            logic.DownLoadError += exception => raised = true;

            logic.HttpDownLoadFile();
            // The only sign of the cancellation is an error log entry; the events must stay
            // silent.
            Assert.True(log.Failed.Wait(10000));

            Assert.False(raised);
            // An unchanged file listing shows that no partial installer was left behind.
            Assert.Equal(before, Directory.GetFiles(PathUtils.DownLoadPath));
        }

        [Fact]
        public void HttpDownLoadFile_NotFound_RaisesDownLoadError()
        {
            var log = new TestLog();
            // Pointing the URL at an unregistered path makes the listener answer 404.
            var logic = CheckUpdate(Feed.Replace("setup.exe", "missing.exe"), "1.0.0", log, true);
            Exception error = null;
            logic.DownLoadError += exception => error = exception;

            logic.HttpDownLoadFile();
            Assert.True(log.Failed.Wait(10000));

            // The 404 reaches DownLoadError as a WebException.
            Assert.IsType<WebException>(error);
        }
    }
}
