/*
 * Points the static AppUtil configuration, log and common helper at a fresh temporary folder for
 * in-process tests, and deletes that folder on Dispose. Because AppUtil's members are static and
 * every TestEnvironment overwrites them, the assembly attribute turns off parallel test runs so no
 * two tests share them at once.
 */
using System;
using System.IO;
using MiraiSeedBackGround;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiraiSeedBackGround.Tests
{
    /// <summary>
    /// 一時フォルダを用意し、AppUtil の設定・ログ・共通処理をそのフォルダに向ける。
    /// </summary>
    public class TestEnvironment : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "msbg_test_" + Guid.NewGuid().ToString("N"));

        public TestEnvironment()
        {
            Directory.CreateDirectory(Root);
            AppUtil.Config = new AppConfig
            {
                DocDirPath = Path.Combine(Root, "doc"),
                ULDirPath = Path.Combine(Root, "ul"),
                ULTempDirPath = Path.Combine(Root, "ultemp"),
                DLDirPath = Path.Combine(Root, "dl"),
                DLTempDirPath = Path.Combine(Root, "dltemp"),
            };
            // The DEBUG level makes every log call write, so tests can inspect all output in
            // log/test.log.
            AppUtil.Log = new AppLog(Path.Combine(Root, "log"), "test", "log", AppLog.LOG_LEVEL.DEBUG);
            AppUtil.Common = new AppCommon();
        }

        public string Write(string relativePath, string text)
        {
            // The full path is returned so callers can hand the file straight to the code under
            // test.
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
