/*
 * Gives the download folder under the temp directory and creates it on every read if it is
 * missing.
 */
using System.IO;

namespace MovieMaker.Common.Utls
{
    public static class PathUtils
    {
        /// <summary>
        /// 下载目录，不存在时创建
        /// </summary>
        public static string DownLoadPath
        {
            get { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "UpdateService", "DownLoad")).FullName; }
        }
    }
}
