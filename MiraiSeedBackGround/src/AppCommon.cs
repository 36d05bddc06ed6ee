/*
 * Shared helpers for the background process: the online-authentication check, boot and quit logs,
 * file and folder housekeeping, binary persistence of objects, and the upload and download file
 * pipeline. Upload data moves from the source folder into a temp folder through
 * MoveUploadFilesToTempDirectory. CreatUploadFile then packs it into ZIPs, GetUploadFileList sorts
 * those ZIPs by name prefix, and MoveUploadedIdsFile moves what remains into the uploaded folder.
 * Downloads are expanded by UnzipFile and put in place by MoveDownloadFilesToDirectory. Most
 * methods catch their own exceptions, log them through AppUtil.Log, and return false or null
 * instead of throwing. The only shared state is the locked static Random and
 * AppUtil.AvailableStartTime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;

namespace MiraiSeedBackGround
{
    /// <summary>
    /// 共通処理モジュール
    /// </summary>
    class AppCommon
    {
        /// <summary>
        /// One Random is shared by every instance; GetRandowWaitMillSeconds locks on it because
        /// Random is not thread-safe.
        /// </summary>
        private static readonly Random mRandom = new Random();

        /// <summary>
        /// オンライン認証済みか判定する。学校コード・ログインURLランダム文字列・ハッシュ値は
        /// 学習アプリのオンライン認証で保存されるため、いずれかが空なら未実施とする。
        /// </summary>
        public bool CompleteOnlineAuth()
        {
            // All three values must be non-empty; a null value counts as empty, so a single
            // missing value makes the result false.
            return !string.IsNullOrEmpty(AppUtil.Config.SchoolCode)
                && !string.IsNullOrEmpty(AppUtil.Config.LoginURLRandomString)
                && !string.IsNullOrEmpty(AppUtil.Config.HashString);
        }

        /// <summary>
        /// 中断された処理が残したロックファイル(*.lock)を削除する
        /// </summary>
        public void DeleteLockFileAll()
        {
            try
            {
                // A missing document folder is not an error: the method returns without logging.
                if (Directory.Exists(AppUtil.Config.DocDirPath))
                {
                    // The recursive search returns the complete array before the loop starts, so
                    // deleting files inside the loop does not disturb the enumeration.
                    foreach (string lockFile in Directory.GetFiles(AppUtil.Config.DocDirPath, "*.lock", SearchOption.AllDirectories))
                    {
                        // The try surrounds the whole loop, so the first file that cannot be
                        // deleted stops the deletion of all the files after it.
                        File.Delete(lockFile);
                        AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, string.Format("ロックファイル削除。[{0}]", lockFile));
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "ロックファイル削除失敗。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
            }
        }

        /// <summary>
        /// 起動ログ
        /// </summary>
        public void BootLog()
        {
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, "BG処理起動");
        }

        /// <summary>
        /// 終了ログ
        /// </summary>
        public void QuitLog()
        {
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, "BG処理終了");
        }

        /// <summary>
        /// 稼働中で、ループバック以外の最初のネットワークインターフェースの物理アドレスを取得する
        /// </summary>
        public string GetMacAddress()
        {
            // The first interface that is up and is not loopback wins, in whatever order
            // GetAllNetworkInterfaces returns them; the code does not filter by any other
            // interface type.
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(
                n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

            // Returns an empty string when no interface qualifies; PhysicalAddress.ToString gives
            // bare hex digits with no separators, e.g. "001122334455".
            return (nic == null) ? "" : nic.GetPhysicalAddress().ToString();
        }

        /// <summary>
        /// オブジェクトをバイナリファイルへ保存する
        /// </summary>
        public void SaveToBinaryFile(object obj, string path)
        {
            try
            {
                // The parent folder is created first, and FileMode.Create truncates any existing
                // file. Failures are only logged, so the caller cannot tell that the save did not
                // happen.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream fs = new FileStream(path, FileMode.Create))
                {
                    new BinaryFormatter().Serialize(fs, obj);
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("バイナリファイル保存失敗。[{0}]", path));
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
            }
        }

        /// <summary>
        /// バイナリファイルからオブジェクトを読み込む。ファイルがない・読めない場合は null。
        /// </summary>
        public object LoadFromBinaryFile(string path)
        {
            // A missing file returns null without a log entry, while an unreadable file also
            // returns null but is logged, so callers see the same result in both cases.
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    return new BinaryFormatter().Deserialize(fs);
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("バイナリファイル読み込み失敗。[{0}]", path));
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// ファイル削除
        /// </summary>
        public void DeleteFile(string path)
        {
            try
            {
                // A path that does not exist is treated as already deleted.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("ファイル削除失敗。[{0}]", path));
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
            }
        }

        /// <summary>
        /// フォルダを中身ごと削除
        /// </summary>
        public void DeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    // true deletes all files and subfolders recursively.
                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("フォルダ削除失敗。[{0}]", path));
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
            }
        }

        /// <summary>
        /// 指定フォルダ配下の空フォルダを削除する(指定フォルダ自体は残す)
        /// </summary>
        public void DeleteEmptyDirectory(string rootPath)
        {
            try
            {
                if (!Directory.Exists(rootPath))
                {
                    return;
                }

                // Depth-first: each subfolder is cleaned before its own emptiness is checked.
                // Example: with root/a/b where b is empty, the recursion deletes b, then a is
                // empty and is deleted, and root is kept.
                foreach (string dir in Directory.GetDirectories(rootPath))
                {
                    // Every recursion level has its own try, so a failure inside a subfolder is
                    // logged there and this loop goes on with the next sibling.
                    DeleteEmptyDirectory(dir);
                    if (!Directory.EnumerateFileSystemEntries(dir).Any())
                    {
                        Directory.Delete(dir);
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("空フォルダ削除失敗。[{0}]", rootPath));
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
            }
        }

        /// <summary>
        /// サブフォルダ作成
        /// </summary>
        public bool CreateSubDirectory(string parentPath, string name)
        {
            try
            {
                // CreateDirectory also builds missing intermediate folders and succeeds when the
                // folder already exists, so true does not mean the folder is new.
                Directory.CreateDirectory(Path.Combine(parentPath, name));
                return true;
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("フォルダ作成失敗。[{0}][{1}]", parentPath, name));
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// フォルダ配下(全階層)にファイルが存在するか
        /// </summary>
        public bool isExistFilesUnderDirectory(string path)
        {
            // Empty subfolders count as no files; Any stops enumerating at the first file found.
            return Directory.Exists(path) && Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Any();
        }

        /// <summary>
        /// 教室の端末が一斉にサーバへ要求しないよう、数秒のランダムな待ち時間(ミリ秒)を返す
        /// </summary>
        public int GetRandowWaitMillSeconds()
        {
            lock (mRandom)
            {
                // The upper bound of Next is exclusive, so the wait is 1000 to 3000 ms inclusive.
                return mRandom.Next(1000, 3001);
            }
        }

        /// <summary>
        /// ファイルダウンロード失敗後、リトライ開始を可能にする日時を設定する
        /// </summary>
        public void SetWaitRetryFileDownloadSecond()
        {
            // MainForm.StartRetryTimer reads this time. With the default interval of 5 seconds, no
            // retry starts earlier than 5 seconds from now.
            AppUtil.AvailableStartTime = DateTime.Now.AddSeconds(AppUtil.Config.FileDownloadStartIntervalSecond);
        }

        /// <summary>
        /// アップロード対象ファイル(学習アプリが data フォルダに置いたもの)をテンポラリフォルダへ移動する
        /// </summary>
        /// <param name="srcDir">アップロード対象フォルダ</param>
        /// <param name="destDir">テンポラリフォルダ</param>
        /// <param name="progressInfo">進捗</param>
        public async Task<bool> MoveUploadFilesToTempDirectory(string srcDir, string destDir, MoveDirectryProgressInfo progressInfo)
        {
            // The move runs on the thread pool. The empty-folder cleanup after it runs whether or
            // not the move succeeded, so it removes only the subfolders that actually became
            // empty.
            bool ret = await Task.Run(() => MoveFiles(srcDir, destDir, progressInfo));
            // 移動後に残ったサブフォルダを削除(data フォルダ自体は残す)
            DeleteEmptyDirectory(srcDir);
            return ret;
        }

        /// <summary>
        /// アップロードファイルを作成する。
        /// destDir 直下のテーブルファイル名をリストCSVに書き出し、CSVと共に destDir 内のZIPにまとめる。
        /// 画像フォルダはそれぞれ ULTempDirPath 直下(destDir の親)のZIPにまとめ、フォルダを削除する。
        /// </summary>
        public async Task<bool> CreatUploadFile(string destDir, string listCsvName, string tablePrefix,
                                                string yFolder, string yPrefix, string tFolder, string tPrefix,
                                                string date, MoveDirectryProgressInfo progressInfo)
        {
            // The whole job runs on the thread pool; the result is false only when an exception
            // was caught.
            return await Task.Run(() =>
            {
                try
                {
                    // No temp folder means nothing to upload, so this still counts as success.
                    if (!Directory.Exists(destDir))
                    {
                        // アップロード対象なし
                        return true;
                    }

                    // 進捗はテーブルファイルのZIPと画像フォルダ2つの3段階
                    string tempRoot = Path.GetDirectoryName(destDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

                    //テーブルファイル
                    string[] tableFiles = Directory.GetFiles(destDir);
                    // tableFiles holds only the top-level files and is read before the CSV and ZIP
                    // are written, so neither lists itself. Example: a.csv and b.csv give a list
                    // CSV with those two names and a ZIP holding a.csv, b.csv and the list CSV.
                    if (tableFiles.Length != 0)
                    {
                        string listCsvPath = Path.Combine(destDir, listCsvName);
                        // WriteAllLines overwrites any existing list CSV and writes one file name
                        // per line.
                        File.WriteAllLines(listCsvPath, tableFiles.Select(f => Path.GetFileName(f)));

                        // The table ZIP is named tablePrefix + date + ".zip" and stays inside
                        // destDir.
                        string zipPath = Path.Combine(destDir, tablePrefix + date + ".zip");
                        // ZipArchiveMode.Create opens the file as a new file, so a ZIP with the
                        // same name already in destDir throws, and the catch returns false.
                        using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                        {
                            foreach (string file in tableFiles)
                            {
                                zip.CreateEntryFromFile(file, Path.GetFileName(file));
                            }
                            zip.CreateEntryFromFile(listCsvPath, listCsvName);
                        }
                    }
                    // Step 1 of 3 is reported even when there were no table files.
                    progressInfo.Report(3, 1);

                    //漢字画像フォルダ
                    string[,] imageDirs = { { yFolder, yPrefix }, { tFolder, tPrefix } };
                    // The array has two rows, so the loop runs twice: once for the yFolder pair
                    // and once for the tFolder pair.
                    for (int i = 0; i < imageDirs.GetLength(0); i++)
                    {
                        string imageDir = Path.Combine(destDir, imageDirs[i, 0]);
                        if (isExistFilesUnderDirectory(imageDir))
                        {
                            // Image ZIPs go to the parent of destDir, not to destDir.
                            // ZipFile.CreateFromDirectory also throws if the target ZIP already
                            // exists.
                            ZipFile.CreateFromDirectory(imageDir, Path.Combine(tempRoot, imageDirs[i, 1] + date + ".zip"));
                        }
                        // The image folder is deleted even when it held no files; a folder that
                        // held files is deleted only after its ZIP was created, because a failed
                        // CreateFromDirectory jumps to the catch.
                        DeleteDirectory(imageDir);
                        // Reports steps 2 and 3 of 3.
                        progressInfo.Report(3, i + 2);
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("アップロードファイル作成失敗。[{0}]", destDir));
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                    // ZIPs written before the failure are left in place.
                    return false;
                }
            });
        }

        /// <summary>
        /// テンポラリフォルダ配下のZIPファイルを、テーブルファイルと漢字画像ファイルに分けてリスト化する
        /// </summary>
        public bool GetUploadFileList(string tempDir, string tablePrefix, string yPrefix, string tPrefix,
                                      ref List<string> tableList, ref List<string> imageList)
        {
            try
            {
                // A missing folder returns true and leaves both lists unchanged.
                if (!Directory.Exists(tempDir))
                {
                    return true;
                }

                // The search includes subfolders, so the table ZIPs inside destDir subfolders and
                // the image ZIPs next to them are both found. Sorting by full path keeps the order
                // the same from run to run.
                foreach (string zip in Directory.GetFiles(tempDir, "*.zip", SearchOption.AllDirectories).OrderBy(f => f))
                {
                    string name = Path.GetFileName(zip);
                    // The table prefix is checked first, so a name that matches both groups goes
                    // to tableList. ZIPs that match no prefix are ignored. Both lists are appended
                    // to, not cleared, and must not be null.
                    if (name.StartsWith(tablePrefix))
                    {
                        tableList.Add(zip);
                    }
                    else if (name.StartsWith(yPrefix) || name.StartsWith(tPrefix))
                    {
                        imageList.Add(zip);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("アップロードファイルリスト作成失敗。[{0}]", tempDir));
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// アップロード済みのテンポラリフォルダに残ったファイルを、アップロード済フォルダ配下の同名フォルダへ移動する
        /// </summary>
        /// <param name="srcDir">テンポラリフォルダ</param>
        /// <param name="uploadedDir">アップロード済フォルダ</param>
        public bool MoveUploadedIdsFile(string srcDir, string uploadedDir)
        {
            // Only the last folder name of srcDir is kept, and trailing separators are trimmed
            // first so it is not empty. Example: "temp\abc\" becomes "abc", giving
            // uploadedDir\abc.
            string destDir = Path.Combine(uploadedDir, Path.GetFileName(srcDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            // No progress is reported; MoveFiles also returns true when srcDir does not exist.
            if (!MoveFiles(srcDir, destDir, null))
            {
                return false;
            }

            // The source folder is removed only after every file has moved.
            DeleteDirectory(srcDir);
            return true;
        }

        /// <summary>
        /// ZIPファイルを展開し(既存ファイルは上書き)、ZIPファイルを削除する
        /// </summary>
        public bool UnzipFile(string zipPath, string destDir)
        {
            try
            {
                Directory.CreateDirectory(destDir);
                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // FullName keeps the folder part of an entry, so "img/a.png" is extracted
                        // to destDir\img\a.png.
                        string destPath = Path.Combine(destDir, entry.FullName);
                        // Folder entries end with a separator and so have an empty Name.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            // フォルダのエントリ
                            Directory.CreateDirectory(destPath);
                            continue;
                        }
                        // The parent folder is created for every file, because an archive need not
                        // contain folder entries.
                        Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                        entry.ExtractToFile(destPath, true);
                    }
                }
                // The ZIP is deleted only after every entry has been extracted; on failure the ZIP
                // stays, along with any files already extracted.
                File.Delete(zipPath);
                return true;
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("ZIPファイル展開失敗。[{0}]", zipPath));
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// ダウンロードファイルを移動先の同じ階層へ移動し(既存ファイルは上書き)、移動元フォルダを削除する
        /// </summary>
        /// <param name="srcDir">移動元フォルダ</param>
        /// <param name="destDir">移動先フォルダ</param>
        /// <param name="progressInfo">進捗(null の場合は通知しない)</param>
        public async Task<bool> MoveDownloadFilesToDirectory(string srcDir, string destDir, MoveDirectryProgressInfo progressInfo)
        {
            // The move runs on the thread pool; on failure the source folder is kept, so the files
            // not yet moved survive.
            if (!await Task.Run(() => MoveFiles(srcDir, destDir, progressInfo)))
            {
                return false;
            }

            // Reached also when srcDir did not exist, in which case the delete does nothing.
            DeleteDirectory(srcDir);
            return true;
        }

        /// <summary>
        /// モジュール情報のCSVファイル(1行に「モジュールID,状態」)を出力する
        /// </summary>
        public bool CreateModuleListCsvFile(string path, List<WebApiCtrl.ListItem> modules)
        {
            try
            {
                // Each line is name and option joined by a comma with no quoting. An empty list
                // gives an empty file, and an existing file is overwritten.
                File.WriteAllLines(path, modules.Select(m => m.name + "," + m.option));
                return true;
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("モジュール情報CSV出力失敗。[{0}]", path));
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// フォルダ配下の全ファイルを移動先の同じ階層へ移動する(既存ファイルは上書き)。移動元がなければ何もしない。
        /// </summary>
        private bool MoveFiles(string srcDir, string destDir, MoveDirectryProgressInfo progressInfo)
        {
            try
            {
                // A missing source counts as nothing to move, which the callers treat as success.
                if (!Directory.Exists(srcDir))
                {
                    return true;
                }

                // The path is normalised to a full path with exactly one trailing separator, so
                // that Substring gives a clean relative path. Example: "D:\src" and "D:\src\" both
                // become "D:\src\", and "D:\src\sub\a.txt" maps to destDir\sub\a.txt.
                string srcRoot = Path.GetFullPath(srcDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // GetFiles takes a snapshot of the full paths starting with srcRoot, so files
                // added during the move are not picked up.
                string[] files = Directory.GetFiles(srcRoot, "*", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++)
                {
                    string destPath = Path.Combine(destDir, files[i].Substring(srcRoot.Length));
                    Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                    // File.Move here cannot overwrite, so an existing target is deleted first.
                    if (File.Exists(destPath))
                    {
                        File.Delete(destPath);
                    }
                    File.Move(files[i], destPath);

                    if (progressInfo != null)
                    {
                        // Progress runs from 1 to the file count, e.g. 1/4 through 4/4; nothing is
                        // reported when there are no files.
                        progressInfo.Report(files.Length, i + 1);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("ファイル移動失敗。[{0}]→[{1}]", srcDir, destDir));
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                // Files moved before the failure stay moved; source folders are left in place and
                // may now be empty.
                return false;
            }
        }
    }
}
