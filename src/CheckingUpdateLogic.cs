/*
 * Checks a remote settings file for a newer release and, if one exists, downloads its installer
 * into the download folder. The constructor reads and decrypts the feed address and picks an INI
 * section name. IsCheckUpdate fetches and parses the feed, filling UpdateInfo and the display
 * strings. HttpDownLoadFile relies on that UpdateInfo: it streams the file to a temporary name,
 * then renames it. Progress, errors and completion are reported through the events at the end of
 * the class, and CancelDownLoad and CleanUp act on the same token source and temporary name.
 */
using MovieMaker.Common;
using MovieMaker.Common.Config;
using MovieMaker.Common.Utls;
using MovieMaker.Common.WebService;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models.WebConfig;
using MovieMaker.Translation;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;


namespace MovieMaker.UpdateService
{
    public sealed class CheckingUpdateLogic
    {
        /// <summary>
        /// Used in milliseconds for the request timeouts and the response-stream read timeout, on
        /// both the feed request and the download.
        /// </summary>
        private const int ReadWriteTimeout = 3000;
        /// <summary>
        /// Set true when a download starts and back to false from the worker task on both success
        /// and failure.
        /// </summary>
        private bool _IsDownLoading = false;
        /// <summary>
        /// Replaced on each HttpDownLoadFile call, so CancelDownLoad only affects the most recent
        /// download.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private string _UpdateUrl;
        /// <summary>
        /// INI section whose LatestVersion and CheckUpdateDownLoadUrl keys describe the release to
        /// compare against.
        /// </summary>
        private string updateSection;
        /// <summary>
        /// Raw release notes for the chosen language, with entries separated by "&lt;br/&gt;";
        /// IsCheckUpdate splits it into UpgradeInfos.
        /// </summary>
        private string upgradeInfo;
        public delegate void DownLoadErrorHandler(Exception exception);
        public delegate void ReportProcessHandler(int Percentage);
        public string CurrentVersion { get; private set; }
        public string UpdateVersionDisPlayStr { get; private set; }
        public List<string> UpgradeInfos = new List<string>();
        private ILog _Logger;
        public string UpdateDescription { get; private set; }
        public string FullyDownLoadPath { get; private set; }
        public bool IsDownLoading { get => _IsDownLoading; set => _IsDownLoading = value; }
        public UpdateInfo UpdateInfo { get; private set; }

        public CheckingUpdateLogic(ILog logger)
        {
            _Logger = logger;
            // Throws InvalidOperationException if UpdateFeedUrl is missing or blank, so an
            // instance always holds a decrypted feed address.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            _UpdateUrl = config.AppSettings.Settings["UpdateFeedUrl"]?.Value;
            updateSection = config.AppSettings.Settings["UpdateSection"]?.Value;
            // An empty section, or any name starting with "free", collapses to exactly "free".
            if (string.IsNullOrEmpty(updateSection) || updateSection.StartsWith("free"))
            {
                updateSection = "free";
            }
            // On a 32-bit OS "-x86" is appended unless already present, e.g. "free" becomes
            // "free-x86".
            if (!string.IsNullOrEmpty(updateSection) && !updateSection.Contains("x86") && !Environment.Is64BitOperatingSystem)
            {
                updateSection += "-x86";
            }
            _Logger.Log(LogType.Info, $"CheckingUpdateLogic UpdateFeedUrl：{_UpdateUrl}");
            if (string.IsNullOrWhiteSpace(_UpdateUrl))
            {
                throw new InvalidOperationException("UpdateFeedUrl is null");
            }
            // The stored setting is passed through FTPUtl.DesDecrypt before IsCheckUpdate uses it
            // as the request address.
            _UpdateUrl = FTPUtl.DesDecrypt(_UpdateUrl);
        }
        /// <summary>
        /// Parses the feed stream as INI into a fresh UpdateInfo; any read failure is logged and
        /// leaves UpdateInfo null, which IsCheckUpdate treats as a failed check.
        /// </summary>
        private void TransformingToObject(Stream stream)
        {
            const string versionKey = "LatestVersion";
            const string downLoadUrlKey = "CheckUpdateDownLoadUrl";
            INIConfigSource ini = new INIConfigSource();
            try
            {
                ini.Load(stream);
                UpdateInfo = new UpdateInfo();
                UpdateInfo.Name = updateSection;
                UpdateInfo.LatestVersion = ini.Reader(updateSection, versionKey);
                UpdateInfo.DownLoadUrl = ini.Reader(updateSection, downLoadUrlKey);
                // English notes are read first as the fallback; only the "ja" and "de" aliases
                // replace them.
                upgradeInfo = ini.Reader("UpgradeInfo", "en");
                var curlanguage = LanguageLoader.GetCurrentLanguage();
                if (curlanguage != null)
                {
                    if (curlanguage.Alias == "ja")
                    {
                        upgradeInfo = ini.Reader("UpgradeInfo", "ja");
                    }
                    else if (curlanguage.Alias == "de")
                    {
                        upgradeInfo = ini.Reader("UpgradeInfo", "de");
                    }
                }
            }
            catch (Exception ex)
            {
                _Logger.Log(LogType.Error, "reader ini file fail.", ex);
                UpdateInfo = null;
            }
        }
        /// <summary>
        /// Returns true only when the feed parses and its LatestVersion is greater than runVersion,
        /// e.g. 2.1.0 against 2.1.3. Any network, parse or version-format error is logged and
        /// yields false.
        /// </summary>
        public bool IsCheckUpdate(Version runVersion)
        {
            var isNeedUpdate = false;
            GC.Collect();
            // These settings are process-wide, so they also affect other web requests made by the
            // program.
            ServicePointManager.DefaultConnectionLimit = 100;
            ServicePointManager.Expect100Continue = false;
            var request = WebRequest.CreateHttp(_UpdateUrl);
            request.ContinueTimeout = 1000;
            // Redirects are not followed, so a redirect reply yields no INI content.
            request.AllowAutoRedirect = false;
            request.ReadWriteTimeout = ReadWriteTimeout;
            request.Proxy = null;
            request.Method = "GET";
            request.Timeout = ReadWriteTimeout;
            request.KeepAlive = false;
            request.UserAgent = HttpWebService.UserAgent;
            try
            {
                using (var response = request.GetResponse())
                {
                    Stream stream = response.GetResponseStream();
                    if (stream != null)
                    {
                        TransformingToObject(stream);
                        if (UpdateInfo == null)
                        {
                            // Thrown only to reach the catch below, which logs it and returns
                            // false.
                            throw new ArgumentNullException("UpdateInfo is null");
                        }
                        // Throws if LatestVersion is missing or not in a valid version format; the
                        // catch turns this into a false result.
                        Version webversion = new Version(UpdateInfo.LatestVersion);
                        CurrentVersion = runVersion.ToString();
                        if (runVersion >= webversion)
                        {
                            UpdateDescription = LanguageLoader._T("Common_Latest_Version");
                        }
                        else
                        {

                            isNeedUpdate = true;
                            // Set only when an update is found; otherwise the previous value
                            // stays.
                            UpdateVersionDisPlayStr = string.Format("SolreVio MovieMaker({0})", UpdateInfo.LatestVersion);
                            UpdateDescription = LanguageLoader._T("Common_Updating_is_detected", UpdateInfo.LatestVersion);
                            // Cleared before refilling so repeated checks don't pile up entries.
                            UpgradeInfos.Clear();
                            if (!string.IsNullOrEmpty(upgradeInfo))
                            {
                                var items = upgradeInfo.Split(new string[] { "<br/>" }, StringSplitOptions.RemoveEmptyEntries);
                                if (items != null && items.Any())
                                {
                                    for (int i = 0; i < items.Length; i++)
                                    {
                                        // Entries are numbered from 1, so "a<br/>b" becomes "1.a"
                                        // and "2.b".
                                        UpgradeInfos.Add(string.Format("{0}.", (i + 1)) + items[i]);
                                    }
                                }
                                else
                                {
                                    _Logger.Log(LogType.Warn, upgradeInfo);
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception exception)
            {
                _Logger.Log(LogType.Error, exception.StackTrace, exception);
                isNeedUpdate = false;
            }
            return isNeedUpdate;
        }
        /// <summary>
        /// 下载工具文件
        /// </summary>
        public void HttpDownLoadFile()
        {
            // Reset first so callers can't read a path left over from an earlier download while
            // this one runs.
            FullyDownLoadPath = string.Empty;
            cancellationTokenSource = new CancellationTokenSource();
            var ct = cancellationTokenSource.Token;
            // A unique temporary name keeps a partial file separate from the final installer name
            // until the download is complete.
            tempFileName = string.Format("Temp{0}.temp", Guid.NewGuid());
            IsDownLoading = true;
            // The work runs on a pool task, so the method returns at once and all events below are
            // raised from that task's thread. If the token is cancelled before the task starts,
            // the body never runs and IsDownLoading stays true.
            var task = Task.Factory.StartNew(() =>
            {
                try
                {
                    var request = (HttpWebRequest)HttpWebRequest.Create(UpdateInfo.DownLoadUrl);
                    request.Method = "GET";
                    request.Timeout = ReadWriteTimeout;
                    request.ReadWriteTimeout = ReadWriteTimeout;
                    request.UserAgent = HttpWebService.UserAgent;
                    using (var response = request.GetResponse())
                    {
                        // The copy, size check and rename run in this order, so a short or failed
                        // transfer never reaches the rename.
                        CopyNetworkStream(response, ct, out long totalBytes, out long totalBytesRead);
                        CheckDownLoadFile(totalBytes, totalBytesRead);
                        Http_DownloadFileCompleted();
                    }
                    IsDownLoading = false;
                }
                catch (Exception exception)
                {
                    IsDownLoading = false;
                    // Cancellation deletes the partial file and raises no DownLoadError; any other
                    // failure, including a failed rename, goes to DownLoadError subscribers.
                    if (exception is OperationCanceledException)
                    {
                        CleanUp();
                    }
                    else
                    {
                        DownLoadError?.Invoke(exception);
                    }
                    _Logger.Log(LogType.Error, exception.StackTrace, exception);
                }
            }, ct);
        }
        /// <summary>
        /// Streams the response into the temporary file in 6 KB chunks, reporting progress after
        /// each write. Cancellation is checked before every read and surfaces as
        /// OperationCanceledException.
        /// </summary>
        private void CopyNetworkStream(WebResponse response, CancellationToken token, out long totalBytes, out long totalBytesRead)
        {
            var path = System.IO.Path.Combine(PathUtils.DownLoadPath, tempFileName);
            int BufferSize = 1024 * 6;
            // ContentLength is -1 when the server sends no length; progress and the size check
            // both skip that case.
            totalBytes = response.ContentLength;
            totalBytesRead = 0;
            byte[] bytes = new byte[BufferSize];
            using (var responseStream = response.GetResponseStream())
            {
                responseStream.ReadTimeout = ReadWriteTimeout;
                using (var fileStream = new FileStream(path, FileMode.Create))
                {
                    while (true)
                    {
                        if (token.IsCancellationRequested)
                        {
                            _Logger.Log(LogType.Info, "Cancel Download");
                            token.ThrowIfCancellationRequested();
                        }
                        int bytesRead = responseStream.Read(bytes, 0, bytes.Length);
                        // A read of zero bytes marks the end of the response.
                        if (bytesRead <= 0)
                            break;
                        totalBytesRead += bytesRead;
                        fileStream.Write(bytes, 0, bytesRead);
                        Http_DownloadProgressChanged(totalBytes, totalBytesRead);
                    }
                }
            }
        }
        /// <summary>
        /// Skips the check when the length is unknown (negative); otherwise any mismatch throws,
        /// and HttpDownLoadFile reports it through DownLoadError.
        /// </summary>
        private void CheckDownLoadFile(long totalBytes, long totalBytesRead)
        {
            if (totalBytes >= 0 && totalBytes != totalBytesRead)
                throw new Exception($"Download size:{totalBytes} not equal to original size:{totalBytesRead}.");
        }

        private string tempFileName = string.Empty;
        /// <summary>
        /// 下载完成
        /// </summary>
        private void Http_DownloadFileCompleted()
        {
            var tempFilePath = System.IO.Path.Combine(PathUtils.DownLoadPath, tempFileName);
            _Logger.Log(LogType.Info, $"Download complete");
            // The target name is built from LatestVersion, so a second download of the same
            // version reuses the same name.
            var toFilePath = System.IO.Path.Combine(PathUtils.DownLoadPath, $"mmm-free-{UpdateInfo.LatestVersion}.exe");
            var renamePath = FileSystem.ReNameFile(tempFilePath, toFilePath, _Logger);
            if (!string.IsNullOrEmpty(renamePath))
            {
                // Cleared so a later CleanUp call has nothing left to delete once the file has its
                // final name.
                tempFileName = string.Empty;
                _Logger.Log(LogType.Info, $"Rename file succeeded");
                FullyDownLoadPath = renamePath;
                // The sender argument carries the final file path, not this object.
                FullyDownloaded?.Invoke(renamePath, null);
            }
            else
            {
                // The temporary file is removed before throwing, so a failed rename leaves no
                // partial file.
                CleanUp();
                throw new IOException($"Rename file to {toFilePath} fail.");
            }
        }
        /// <summary>
        /// 下载进度
        /// </summary>
        private void Http_DownloadProgressChanged(long fileTotalBytes, long totalBytesRead)
        {
            // Without a known positive length no percentage is reported, which also avoids
            // dividing by zero.
            if (fileTotalBytes <= 0)
                return;
            // Truncates toward zero, e.g. 3072 of 12288 bytes gives 25, and 12287 of 12288 gives
            // 99.
            int Percentage = (int)(((totalBytesRead / (fileTotalBytes * 1.0)) * 100));
            ReportProcess?.Invoke(Percentage);
        }
        /// <summary>
        /// 取消下载
        /// </summary>
        public void CancelDownLoad()
        {
            // Does nothing before the first download or when cancellation was already requested.
            if (cancellationTokenSource != null)
            {
                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }

            }
        }
        /// <summary>
        /// 清除临时文件
        /// </summary>
        public void CleanUp()
        {
            // Errors while deleting are swallowed so cleanup never fails its caller.
            try
            {
                if (!string.IsNullOrEmpty(tempFileName))
                {
                    var tempPath = System.IO.Path.Combine(PathUtils.DownLoadPath, tempFileName);
                    if (System.IO.File.Exists(tempPath))
                    {
                        System.IO.File.Delete(tempPath);
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Raised from the download task with an integer percentage.
        /// </summary>
        public event ReportProcessHandler ReportProcess;
        public event DownLoadErrorHandler DownLoadError;
        public event EventHandler FullyDownloaded;
    }
}
