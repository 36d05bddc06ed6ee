/*
 * Drives the file steps of AppCommon, reached through AppUtil.Common, inside a fresh
 * TestEnvironment for each test. The steps covered are staging and zipping upload files, unzipping
 * and moving downloads, saving and loading step state as binary files, and the online-auth check.
 * The tests rely on env.Write paths that start with ul, ultemp, dl, dltemp and doc landing under
 * the matching AppUtil.Config folders, and on env.Write returning the full path it wrote. The
 * upload test calls its steps in pipeline order, so each step works on what the previous one left.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using System.Linq;
using MiraiSeedBackGround;
using Xunit;

namespace MiraiSeedBackGround.Tests
{
    public class AppCommonTests
    {
        /// <summary>
        /// Drops every report, so the steps that take a progress object can run with no listener
        /// attached.
        /// </summary>
        private class NullProgress : System.IProgress<AppUtil.ProgressInfo>
        {
            public void Report(AppUtil.ProgressInfo value) { }
        }

        /// <summary>
        /// Builds a new wrapper on each call, so no progress state carries from one step of a test
        /// to the next.
        /// </summary>
        private static MoveDirectryProgressInfo Progress()
        {
            return new MoveDirectryProgressInfo(new NullProgress(), startRate: 0, maxRate: 1);
        }

        /// <summary>
        /// Separators become slashes and the names are sorted, so an entry stored as sub\t1.png
        /// compares equal to sub/t1.png whatever order the archive holds the entries in.
        /// </summary>
        private static string[] EntryNames(string zip)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                return archive.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n).ToArray();
            }
        }

        [Fact]
        public async Task UploadLayout_DataFolderBecomesZipsAndUploadedFolder()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                AppCommon common = AppUtil.Common;
                env.Write("ul/data/t_study.csv", "1");
                env.Write("ul/data/t_answer.csv", "2");
                env.Write("ul/data/learning/y1.png", "y");
                env.Write("ul/data/drill/sub/t1.png", "t");
                // 前回の実行が残したZIPも送信対象になる
                string leftOver = env.Write("ultemp/20200101000000/StudyHistory20200101000000.zip", "old");

                string ulTemp = AppUtil.Config.ULTempDirPath;
                // The folder name matches the timestamp argument given to CreatUploadFile below,
                // which is also the suffix of every zip name checked afterwards.
                string destDir = Path.Combine(ulTemp, "20261213000000");
                Assert.True(await common.MoveUploadFilesToTempDirectory(Path.Combine(AppUtil.Config.ULDirPath, "data"), destDir, Progress()));
                // The data folder must still exist but be empty, because GetFileSystemEntries
                // would throw on a missing folder.
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(AppUtil.Config.ULDirPath, "data")));

                // The two csv files and filenamelist.csv are expected in
                // StudyHistory20261213000000.zip inside destDir. The learning images go to
                // y_kanji_20261213000000.zip and the drill images to t_kanji_20261213000000.zip,
                // both one level up in ulTemp, with drill keeping its subfolder as sub/t1.png.
                // Both image folders must be gone from destDir afterwards.
                Assert.True(await common.CreatUploadFile(destDir, "filenamelist.csv", "StudyHistory", "learning", "y_kanji_", "drill", "t_kanji_", "20261213000000", Progress()));
                string tableZip = Path.Combine(destDir, "StudyHistory20261213000000.zip");
                Assert.Equal(new[] { "filenamelist.csv", "t_answer.csv", "t_study.csv" }, EntryNames(tableZip));
                // The list names only the table csv files, not itself, and it is sorted because
                // its line order is not part of the check.
                Assert.Equal(new[] { "t_answer.csv", "t_study.csv" }, File.ReadAllLines(Path.Combine(destDir, "filenamelist.csv")).OrderBy(n => n));
                Assert.Equal(new[] { "y1.png" }, EntryNames(Path.Combine(ulTemp, "y_kanji_20261213000000.zip")));
                Assert.Equal(new[] { "sub/t1.png" }, EntryNames(Path.Combine(ulTemp, "t_kanji_20261213000000.zip")));
                Assert.False(Directory.Exists(Path.Combine(destDir, "learning")));
                Assert.False(Directory.Exists(Path.Combine(destDir, "drill")));

                List<string> tables = new List<string>();
                List<string> images = new List<string>();
                Assert.True(common.GetUploadFileList(ulTemp, "StudyHistory", "y_kanji_", "t_kanji_", ref tables, ref images));
                // The listing covers every timestamp folder under ulTemp, so the zip left from
                // 20200101000000 is sent too and is expected before the new one. Both image zips
                // are counted.
                Assert.Equal(new[] { leftOver, tableZip }, tables);
                Assert.Equal(2, images.Count);

                // 送信後(RequestUpload がZIPを削除)に残りをアップロード済フォルダへ移動する
                File.Delete(tableZip);
                string uploaded = Path.Combine(AppUtil.Config.ULDirPath, "uploaded");
                // With the table zip gone, only the csv files and filenamelist.csv remain; they
                // must end up under uploaded/20261213000000, and destDir must be removed.
                Assert.True(common.MoveUploadedIdsFile(destDir, uploaded));
                Assert.False(Directory.Exists(destDir));
                Assert.Equal(new[] { "filenamelist.csv", "t_answer.csv", "t_study.csv" },
                    Directory.GetFiles(Path.Combine(uploaded, "20261213000000")).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        [Fact]
        public async Task UploadLayout_MissingDataFolderSendsNothing()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                AppCommon common = AppUtil.Common;
                string destDir = Path.Combine(AppUtil.Config.ULTempDirPath, "20261213000000");
                // With no ul/data folder at all, both steps are still expected to succeed and
                // leave nothing to send.
                Assert.True(await common.MoveUploadFilesToTempDirectory(Path.Combine(AppUtil.Config.ULDirPath, "data"), destDir, Progress()));
                Assert.True(await common.CreatUploadFile(destDir, "filenamelist.csv", "StudyHistory", "learning", "y_kanji_", "drill", "t_kanji_", "20261213000000", Progress()));

                List<string> tables = new List<string>();
                List<string> images = new List<string>();
                Assert.True(common.GetUploadFileList(AppUtil.Config.ULTempDirPath, "StudyHistory", "y_kanji_", "t_kanji_", ref tables, ref images));
                Assert.Empty(tables);
                Assert.Empty(images);
            }
        }

        [Fact]
        public async Task Download_UnzipOverwritesAndMoveKeepsLayout()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                AppCommon common = AppUtil.Common;
                string temp = Path.Combine(AppUtil.Config.DLTempDirPath, "first");
                env.Write("dltemp/first/t_user.csv", "old");
                string zip = Path.Combine(temp, "t_user.zip");
                using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry("t_user.csv").Open()))
                {
                    writer.Write("new");
                }
                // The zip entry must replace the existing t_user.csv that holds old, and the zip
                // itself must be deleted after extraction.
                Assert.True(common.UnzipFile(zip, temp));
                Assert.False(File.Exists(zip));
                Assert.Equal("new", File.ReadAllText(Path.Combine(temp, "t_user.csv")));

                env.Write("dltemp/first/m01/a.html", "a");
                env.Write("dl/first/t_user.csv", "older");
                string dest = Path.Combine(AppUtil.Config.DLDirPath, "first");
                // Passing null as the progress object must be accepted. The move must overwrite
                // the older file in dest, bring the m01 subfolder along and remove the temp
                // folder.
                Assert.True(await common.MoveDownloadFilesToDirectory(temp, dest, null));
                Assert.False(Directory.Exists(temp));
                Assert.Equal("new", File.ReadAllText(Path.Combine(dest, "t_user.csv")));
                Assert.Equal("a", File.ReadAllText(Path.Combine(dest, "m01", "a.html")));
            }
        }

        [Fact]
        public void Download_BrokenZipFails()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                string zip = env.Write("dltemp/first/t_user.zip", "not a zip");
                // Content that is not a zip must give false rather than an exception.
                Assert.False(AppUtil.Common.UnzipFile(zip, Path.GetDirectoryName(zip)));
            }
        }

        [Fact]
        public void StepLists_SavedAndLoadedBack_NullWhenMissingOrBroken()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                AppCommon common = AppUtil.Common;
                BgProcCtrl ctrl = new BgProcCtrl();
                ctrl.type = BgProcCtrl.TYPE.SYNC;
                ctrl.procList.Add(new BgProcItem(BgProcItem.TYPE.AUTH, BgProcItem.STATUS.SUCCESS, 0));
                // This item carries RETRY with a count of 2, so the load is checked against a
                // status and retry value that are not the defaults.
                ctrl.procList.Add(new BgProcItem(BgProcItem.TYPE.UPLOAD, BgProcItem.STATUS.RETRY, 2));
                ctrl.token = "tk";
                DownloadList list = new DownloadList();
                list.lastDlDate = "20261213000000";
                list.fileList.Add(new RequestItem(true, "m01", RequestItem.STATUS.RETRY, 1));

                string ctrlPath = Path.Combine(AppUtil.Config.DocDirPath, "BgProcCtrlList.dat");
                string listPath = Path.Combine(AppUtil.Config.DocDirPath, "BgDownloadList.dat");
                common.SaveToBinaryFile(ctrl, ctrlPath);
                common.SaveToBinaryFile(list, listPath);

                BgProcCtrl loadedCtrl = (BgProcCtrl)common.LoadFromBinaryFile(ctrlPath);
                Assert.Equal(BgProcCtrl.TYPE.SYNC, loadedCtrl.type);
                Assert.Equal("tk", loadedCtrl.token);
                Assert.Equal(BgProcItem.TYPE.UPLOAD, loadedCtrl.procList[1].type);
                Assert.Equal(BgProcItem.STATUS.RETRY, loadedCtrl.procList[1].status);
                Assert.Equal(2, loadedCtrl.procList[1].retry);
                DownloadList loadedList = (DownloadList)common.LoadFromBinaryFile(listPath);
                Assert.Equal("20261213000000", loadedList.lastDlDate);
                Assert.True(loadedList.fileList[0].isModule);
                Assert.Equal("m01", loadedList.fileList[0].name);

                // A missing file and a file of plain text must both load as null instead of
                // throwing.
                Assert.Null(common.LoadFromBinaryFile(Path.Combine(AppUtil.Config.DocDirPath, "none.dat")));
                Assert.Null(common.LoadFromBinaryFile(env.Write("doc/broken.dat", "broken")));
            }
        }

        [Fact]
        public void CompleteOnlineAuth_RefusedUntilAllThreeStored()
        {
            using (new TestEnvironment())
            {
                AppUtil.Config.SchoolCode = "S1";
                AppUtil.Config.LoginURLRandomString = "R1";
                // Only the empty-hash case is checked as refused; with school code, random string
                // and hash all non-empty, the check passes.
                AppUtil.Config.HashString = "";
                Assert.False(AppUtil.Common.CompleteOnlineAuth());
                AppUtil.Config.HashString = "H1";
                Assert.True(AppUtil.Common.CompleteOnlineAuth());
            }
        }
    }
}
