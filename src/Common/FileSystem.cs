/*
 * Moves a file onto a target path and replaces any file already there. Failures are logged, and
 * the method returns an empty string instead of throwing.
 */
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using System;
using System.IO;

namespace MovieMaker.Common
{
    public static class FileSystem
    {
        /// <summary>
        /// 移动文件，替换同名旧文件；失败时返回空字符串
        /// </summary>
        public static string ReNameFile(string fromPath, string toPath, ILog logger)
        {
            try
            {
                // File.Move fails if the target exists, so an older file is deleted first.
                if (File.Exists(toPath))
                {
                    File.Delete(toPath);
                }
                File.Move(fromPath, toPath);
                return toPath;
            }
            catch (Exception exception)
            {
                logger.Log(LogType.Error, $"Rename {fromPath} to {toPath} fail.", exception);
                // Callers detect failure by the empty result.
                return string.Empty;
            }
        }
    }
}
