using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;

namespace MiraiSeedBackGround
{
    /// <summary>
    /// Keeps no per-instance data: all working state is in static fields, so separate AppLogic
    /// instances share one step list, one upload list and one download list, and each constructor
    /// call replaces the shared mWebApiCtrl.
    /// </summary>
    class AppLogic
    {
        /// <summary>
        /// Fixed folder names: the first-download temp folder and its target are both named
        /// "first", pending uploads are read from "data" under ULDirPath, and files that have been
        /// sent are moved to "uploaded" there.
        /// </summary>
        private const string DIR_NAME_FIRST_DOWNLOAD = "first";
        private const string DIR_NAME_UPLOAD_FILES = "data";
        private const string DIR_NAME_UPLOADED = "uploaded";
        /// <summary>
        /// The two .dat files under DocDirPath hold the serialized mBgProcCtrl and mDownloadList
        /// between runs, the module CSV is written into a download temp folder, and the upload CSV
        /// name is passed to the upload-file builder.
        /// </summary>
        private const string FILENAME_CTRL_LIST = "BgProcCtrlList.dat";
        private const string FILENAME_DOWNLOAD_LIST = "BgDownloadList.dat";
        private const string FILENAME_MODULE_LIST = "ModuleList.csv";
        private const string FILENAME_UPLOAD_LIST_CSV = "filenamelist.csv";
        /// <summary>
        /// Prefixes passed to the upload helpers; the table prefix and the two kanji prefixes also
        /// decide whether a staged archive goes into the table list or the image list.
        /// </summary>
        private const string FILEPREFIX_UPLOAD_TABLES = "StudyHistory";
        private const string FILEPREFIX_UPLOAD_Y_FOLDER = "learning";
        private const string FILEPREFIX_UPLOAD_Y_KANJI = "y_kanji_";
        private const string FILEPREFIX_UPLOAD_T_FOLDER = "drill";
        private const string FILEPREFIX_UPLOAD_T_KANJI = "t_kanji_";

        /// <summary>
        /// Step list, current token and last error text for the run; it is replaced as a whole when
        /// a serialized copy is loaded, and it is written to disk when retries run out.
        /// </summary>
        private static BgProcCtrl mBgProcCtrl = new BgProcCtrl();
        /// <summary>
        /// Upload entries, split into table archives and kanji-image archives, each with its own
        /// status and retry count. Nothing writes this list to disk, so only a retry within the
        /// same process keeps it.
        /// </summary>
        private static UploadList mUploadList = new UploadList();
        /// <summary>
        /// Files of the current download list with per-file status, plus the list ID, list date and
        /// versions that are copied into the config once a download pass has finished.
        /// </summary>
        private static DownloadList mDownloadList = new DownloadList();
        /// <summary>
        /// Web API client; it is set only by the constructor, so the step methods need an AppLogic
        /// to have been constructed first.
        /// </summary>
        private static WebApiCtrl mWebApiCtrl;

        /// <summary>
        /// ログ操作モジュール(AppUtil.Log)
        /// </summary>
        private static AppLog AppLog
        {
            get { return AppUtil.Log; }
        }

        /// <summary>
        /// Outcome of one upload or download step. Each method starts at NONE, switches to ERROR or
        /// RETRY on a failure, and turns a result still at NONE into SUCCESS at the end. For RETRY,
        /// errorMessage usually holds the URL of the failed request, not display text.
        /// </summary>
        private class ResultAppLogic
        {
            public BgProcItem.STATUS result;
            public string errorMessage = "";
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public AppLogic()
        {
            mWebApiCtrl = new WebApiCtrl();
        }

        /// <summary>
        /// バックグラウンド処理実行。初回ダウンロード及び同期処理を実施する。
        /// </summary>
        /// <param name="isFirst">初回ダウンロードフラグ</param>
        /// <param name="onRetry">リトライフラグ</param>
        /// <param name="progress">プログレスバー進捗度合</param>
        public async void ExecBgProcess(bool isFirst, bool onRetry, IProgress<AppUtil.ProgressInfo> progress)
        {
            // Runs the step list once. With onRetry true, the list already in memory is reused and
            // only the first unfinished step sees the retry flag. The method is async void, so
            // callers cannot await it; every outcome is handled inside, either by starting the
            // retry timer or by ending the app.
            AppLog.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("Start. isFirst=[{0}], onRetry=[{1}]", isFirst, onRetry));
            AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "BG処理開始");

            // Set on every final outcome: success, a non-retryable error, retries used up, or an
            // exception. It stays false only when a retry has been scheduled, and in that case the
            // app is not ended.
            bool exitProcess = false;

            try
            {
                //シリアライズされた処理リストが存在するか確認し、存在する場合はファイルから取得する。
                //存在しない場合はデフォルトの処理リストを作成する。
                if (onRetry == false)
                {
                    //リトライ処理の場合は、メンバにセットされている値を別途使用するため処理リスト作成は実施しない。
                    CreateSyncProcessList(isFirst);
                }

                //作成された処理リストに従って処理を実施する
                int index;
                // index is declared outside the loop so that it keeps its value: a break leaves it
                // on the failing step, and running to the end leaves it equal to the count. The
                // check after the loop relies on this to tell success from failure.
                for (index = 0; index < mBgProcCtrl.procList.Count(); index++)
                {
                    AppLog.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("index=[{0}]", index));

                    // Skipping SUCCESS steps lets a retry or a reloaded list resume partway
                    // through. For example, with SYSTEM_TIME and AUTH done and UPLOAD at RETRY,
                    // work restarts at UPLOAD and reuses the token that AUTH stored earlier.
                    if (mBgProcCtrl.procList[index].status != BgProcItem.STATUS.SUCCESS)
                    {
                        if (mBgProcCtrl.procList[index].type == BgProcItem.TYPE.SYSTEM_TIME)
                        {
                            WebApiCtrl.ResultSystemTime retSystemTime = await mWebApiCtrl.RequestSystemDatetime();
                            if (retSystemTime.result == WebApiCtrl.ERROR_CODE.NORMAL)
                            {
                                //システム日時差異チェック
                                DateTime localTime = DateTime.Now;
                                // A positive difference means the server clock is ahead of the
                                // tablet clock.
                                TimeSpan diffTime = retSystemTime.serverDateTime - localTime;
                                // The test uses the absolute value of TotalMinutes. With
                                // AllowDifferMinutes 5, a gap of 5.5 minutes fails whichever clock
                                // is ahead.
                                if (Math.Abs(diffTime.TotalMinutes) > AppUtil.Config.AllowDifferMinutes)
                                {
                                    AppLog.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("サーバと端末のシステム日時差異が許容範囲外。差異許容範囲:{0}分。server=[{1}], tablet=[{2}]", AppUtil.Config.AllowDifferMinutes, retSystemTime.serverDateTime.ToString(), localTime.ToString()));
                                    // The message uses the whole hours, days included, and the
                                    // minute part, so a gap of -1 day 1 h 30 min shows as 25 and 30.
                                    mBgProcCtrl.error = string.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_DIFFER_SERVER_TIME), Math.Abs((int)diffTime.TotalHours), Math.Abs(diffTime.Minutes));
                                    // A clock mismatch is ERROR, not RETRY, so it is never
                                    // retried. The run ends and the saved step files are deleted.
                                    mBgProcCtrl.procList[index].status = BgProcItem.STATUS.ERROR;

                                    break;
                                }

                                mBgProcCtrl.procList[index].status = BgProcItem.STATUS.SUCCESS;
                            }
                            else
                            {
                                // A failed time request can be retried. The request URL is kept as
                                // the error text for the message shown if retries run out.
                                mBgProcCtrl.procList[index].status = BgProcItem.STATUS.RETRY;
                                mBgProcCtrl.error = mWebApiCtrl.GetUrlForSystemDatetime();
                                break;
                            }
                        }
                        else if (mBgProcCtrl.procList[index].type == BgProcItem.TYPE.AUTH)
                        {
                            string macAddress = AppUtil.Common.GetMacAddress();

                            // The MAC address is sent together with the school code, the random
                            // login string and the hash from the config.
                            WebApiCtrl.ResultUserAuth retUserAuth = await mWebApiCtrl.RequestUserAuth(AppUtil.Config.SchoolCode, AppUtil.Config.LoginURLRandomString, AppUtil.Config.HashString, macAddress);
                            if (retUserAuth.result == WebApiCtrl.ERROR_CODE.NORMAL)
                            {
                                mBgProcCtrl.procList[index].status = BgProcItem.STATUS.SUCCESS;
                                // The token is stored on mBgProcCtrl, so the later steps and any
                                // retries in this process use it without authenticating again.
                                mBgProcCtrl.token = retUserAuth.token;
                            }
                            else if (retUserAuth.result == WebApiCtrl.ERROR_CODE.RETRY)
                            {
                                // Only RETRY from the auth call can be retried. The retry counter
                                // for this step is kept on the step item itself.
                                mBgProcCtrl.procList[index].status = BgProcItem.STATUS.RETRY;
                                mBgProcCtrl.error = mWebApiCtrl.GetUrlForUserAuth();
                                break;
                            }
                            else
                            {
                                // Any auth result other than NORMAL or RETRY is final. The
                                // specific code only selects the reason text, and codes not listed
                                // get an empty reason.
                                mBgProcCtrl.procList[index].status = BgProcItem.STATUS.ERROR;

                                if (retUserAuth.result == WebApiCtrl.ERROR_CODE.ERROR_SCHOOL_CODE)
                                {
                                    mBgProcCtrl.error = string.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_AUTH_ERROR), "学校コード不正");
                                }
                                else if (retUserAuth.result == WebApiCtrl.ERROR_CODE.ERROR_RANDOM_URL)
                                {
                                    mBgProcCtrl.error = string.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_AUTH_ERROR), "ログインURLランダム不正");
                                }
                                else if (retUserAuth.result == WebApiCtrl.ERROR_CODE.ERROR_SCHOOL_AGREEMENT)
                                {
                                    mBgProcCtrl.error = string.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_AUTH_ERROR), "学校契約不正");
                                }
                                else if (retUserAuth.result == WebApiCtrl.ERROR_CODE.ERROR_HASH)
                                {
                                    mBgProcCtrl.error = string.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_AUTH_ERROR), "ハッシュ値不正");
                                }
                                else if (retUserAuth.result == WebApiCtrl.ERROR_CODE.ERROR_MAC_ADDRESS)
                                {
                                    mBgProcCtrl.error = string.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_AUTH_ERROR), "MACアドレス不正");
                                }
                                else
                                {
                                    mBgProcCtrl.error = string.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_AUTH_ERROR), "");
                                }

                                break;
                            }
                        }
                        else if (mBgProcCtrl.procList[index].type == BgProcItem.TYPE.FIRST_DOWNLOAD)
                        {
                            // The start balloon and the first progress report happen only when the
                            // step is at NONE. A step being retried is still at RETRY, so it skips
                            // them.
                            if (mBgProcCtrl.procList[index].status == BgProcItem.STATUS.NONE)
                            {
                                AppUtil.AppForm.ShowBalloonMessage(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_USER_DATA_DOWNLOAD_START));
                                progress.Report(new AppUtil.ProgressInfo(10, 0));
                            }

                            // DOING marks the step as running while the awaited work is in
                            // progress. The returned result overwrites it right after.
                            mBgProcCtrl.procList[index].status = BgProcItem.STATUS.DOING;

                            // onRetry tells the download to keep the in-memory download list
                            // instead of reloading it from the saved file.
                            ResultAppLogic result = await ExecFirstDownLoad(onRetry, mBgProcCtrl.token, progress);

                            mBgProcCtrl.procList[index].status = result.result;
                            mBgProcCtrl.error = result.errorMessage;

                            // RETRY and ERROR both stop the loop here. Which of the two occurred
                            // is handled after the loop.
                            if (mBgProcCtrl.procList[index].status != BgProcItem.STATUS.SUCCESS)
                            {
                                break;
                            }

                            // The success balloon is shown only after the step has been marked
                            // SUCCESS.
                            AppUtil.AppForm.ShowBalloonMessage(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_USER_DATA_DOWNLOAD_SUCCESS));
                        }
                        else if (mBgProcCtrl.procList[index].type == BgProcItem.TYPE.UPLOAD)
                        {
                            if (mBgProcCtrl.procList[index].status == BgProcItem.STATUS.NONE)
                            {
                                AppUtil.AppForm.ShowBalloonMessage(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_DATA_UPLOAD_START));
                                progress.Report(new AppUtil.ProgressInfo(10, 0));
                            }

                            mBgProcCtrl.procList[index].status = BgProcItem.STATUS.DOING;

                            // On a retry, ExecUpLoad skips building new upload files and resends
                            // only the entries in mUploadList that are not SUCCESS.
                            ResultAppLogic result = await ExecUpLoad(onRetry, mBgProcCtrl.token, progress);

                            mBgProcCtrl.procList[index].status = result.result;
                            mBgProcCtrl.error = result.errorMessage;

                            if (mBgProcCtrl.procList[index].status != BgProcItem.STATUS.SUCCESS)
                            {
                                break;
                            }

                            AppUtil.AppForm.ShowBalloonMessage(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_DATA_UPLOAD_SUCCESS));
                            //アップロード完了メッセージを表示させるため待ち時間を設ける
                            await Task.Delay(1500);
                        }
                        else if (mBgProcCtrl.procList[index].type == BgProcItem.TYPE.DOWNLOAD)
                        {
                            if (mBgProcCtrl.procList[index].status == BgProcItem.STATUS.NONE)
                            {
                                AppUtil.AppForm.ShowBalloonMessage(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_DATA_DOWNLOAD_START));
                                progress.Report(new AppUtil.ProgressInfo(10, 0));
                            }

                            mBgProcCtrl.procList[index].status = BgProcItem.STATUS.DOING;

                            // ExecDownLoad can run two download passes within this one step when a
                            // non-empty saved download list exists.
                            ResultAppLogic result = await ExecDownLoad(onRetry, mBgProcCtrl.token, progress);

                            mBgProcCtrl.procList[index].status = result.result;
                            mBgProcCtrl.error = result.errorMessage;

                            if (mBgProcCtrl.procList[index].status != BgProcItem.STATUS.SUCCESS)
                            {
                                break;
                            }

                            AppUtil.AppForm.ShowBalloonMessage(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_DATA_DOWNLOAD_SUCCESS));
                        }
                        else if (mBgProcCtrl.procList[index].type == BgProcItem.TYPE.END)
                        {
                            // Uses the token stored by the AUTH step together with the same config
                            // values that were sent for authentication.
                            await mWebApiCtrl.RequestConnectionClose(AppUtil.Config.SchoolCode, AppUtil.Config.LoginURLRandomString, AppUtil.Config.HashString, mBgProcCtrl.token);

                            //接続終了は処理結果関わらず処理成功扱いとする
                            AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "接続終了要求は処理結果に関わらず正常終了扱いとする。");
                            mBgProcCtrl.procList[index].status = BgProcItem.STATUS.SUCCESS;
                        }
                        else
                        {
                            // An unknown step type is only logged. Its status is left unchanged
                            // and the loop moves on, so it neither stops the run nor makes it
                            // fail.
                            AppLog.WritelLog(AppLog.LOG_LEVEL.WARN, string.Format("BG処理制御種別不正。[制御種別:{0}]", mBgProcCtrl.procList[index].type));
                        }

                        // Cleared after the first unfinished step has been handled, so only the
                        // step being retried reuses in-memory state. Every later step in the same
                        // run does its full non-retry work; for example, DOWNLOAD after a retried
                        // UPLOAD loads or builds its list from scratch.
                        if(onRetry == true)
                        {
                            AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "リトライ対象処理完了のためリトライフラグOFF。");
                            onRetry = false;
                        }
                    }
                }// for(procList) 終了

                //リスト内容チェック
                if (index < mBgProcCtrl.procList.Count())
                {
                    // The failing step is at index. For RETRY, the code looks for a counter that
                    // is still below its limit and increases it. If it finds one and a network is
                    // available, the retry timer is started; otherwise the state is saved for the
                    // next start.
                    if (mBgProcCtrl.procList[index].status == BgProcItem.STATUS.RETRY)
                    {
                        // Becomes true only when a counter was below its limit and has been
                        // increased.
                        bool existRetryTarget = false;
                        int i = 0;

                        if ((mBgProcCtrl.procList[index].type == BgProcItem.TYPE.SYSTEM_TIME) ||
                            (mBgProcCtrl.procList[index].type == BgProcItem.TYPE.AUTH))
                        {
                            // Counter on the step itself. With MaxRetryCount 3, retries are
                            // scheduled at retry values 0, 1 and 2, so the step runs four times in
                            // all before the run gives up.
                            if (mBgProcCtrl.procList[index].retry < AppUtil.Config.MaxRetryCount)
                            {
                                mBgProcCtrl.procList[index].retry += 1;
                                existRetryTarget = true;
                            }
                        }
                        else if (mBgProcCtrl.procList[index].type == BgProcItem.TYPE.UPLOAD)
                        {
                            // Only the first table entry at RETRY is considered. If it has already
                            // reached MaxRetryCount the search stops with no target; otherwise its
                            // counter is increased.
                            for (i = 0; i < mUploadList.tableZipList.Count(); i++)
                            {
                                if (mUploadList.tableZipList[i].status == RequestItem.STATUS.RETRY)
                                {
                                    if (mUploadList.tableZipList[i].retry >= AppUtil.Config.MaxRetryCount)
                                    {
                                        break;
                                    }

                                    mUploadList.tableZipList[i].retry += 1;
                                    existRetryTarget = true;
                                    break;
                                }
                            }

                            if (existRetryTarget == false)
                            {
                                // Image entries are checked only when no table retry was found.
                                // This search also stops at the first entry at RETRY.
                                for (i = 0; i < mUploadList.kanjiImageZipList.Count(); i++)
                                {
                                    if (mUploadList.kanjiImageZipList[i].status == RequestItem.STATUS.RETRY)
                                    {
                                        if (mUploadList.kanjiImageZipList[i].retry >= AppUtil.Config.MaxRetryCount)
                                        {
                                            break;
                                        }

                                        mUploadList.kanjiImageZipList[i].retry += 1;
                                        existRetryTarget = true;
                                        break;
                                    }
                                }
                            }
                        }
                        else if ((mBgProcCtrl.procList[index].type == BgProcItem.TYPE.DOWNLOAD) ||
                                (mBgProcCtrl.procList[index].type == BgProcItem.TYPE.FIRST_DOWNLOAD))
                        {
                            // An empty file list means the failure happened while fetching the
                            // list itself, so the step's own counter is used, as for SYSTEM_TIME
                            // and AUTH.
                            if (mDownloadList.fileList.Count() == 0)
                            {
                                if (mBgProcCtrl.procList[index].retry < AppUtil.Config.MaxRetryCount)
                                {
                                    mBgProcCtrl.procList[index].retry += 1;
                                    existRetryTarget = true;
                                }
                            }
                            else
                            {
                                // When files are listed, every file at RETRY that is below
                                // MaxRetryCountFileDownload gets its counter increased. The loop
                                // does not stop at the first one, and
                                // SetWaitRetryFileDownloadSecond is called once for each file that
                                // was increased.
                                for (i = 0; i < mDownloadList.fileList.Count(); i++)
                                {
                                    if ((mDownloadList.fileList[i].status == RequestItem.STATUS.RETRY) &&
                                        (mDownloadList.fileList[i].retry < AppUtil.Config.MaxRetryCountFileDownload))
                                    {
                                        mDownloadList.fileList[i].retry += 1;
                                        existRetryTarget = true;
                                        AppUtil.Common.SetWaitRetryFileDownloadSecond();
                                    }
                                }
                            }
                        }

                        // Even with retries left, no retry is scheduled when no network interface
                        // is available. The run then takes the same path as when retries are used
                        // up.
                        if (existRetryTarget == true)
                        {
                            //リトライ実施前にネットワークの接続状態をチェックする
                            if (NetworkInterface.GetIsNetworkAvailable() == false)
                            {
                                existRetryTarget = false;
                            }
                        }

                        if (existRetryTarget == true)
                        {
                            AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, string.Format("処理失敗。リトライ処理開始[{0}]", mBgProcCtrl.procList[index].type));
                            // exitProcess stays false on this path, so the app is not ended after
                            // the retry timer has been started.
                            AppUtil.AppForm.StartRetryTimer();
                        }
                        else
                        {
                            AppLog.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("処理失敗。リトライ最大回数まで実施済[{0}]", mBgProcCtrl.procList[index].type));
                            //次回起動時にリトライ処理とするためシリアライズデータを保存する。
                            AppUtil.Common.SaveToBinaryFile(mBgProcCtrl, System.IO.Path.Combine(AppUtil.Config.DocDirPath, FILENAME_CTRL_LIST));
                            // Only mBgProcCtrl and mDownloadList are written to disk. The upload
                            // list is staged again from the upload folders by the next non-retry
                            // run.
                            AppUtil.Common.SaveToBinaryFile(mDownloadList, System.IO.Path.Combine(AppUtil.Config.DocDirPath, FILENAME_DOWNLOAD_LIST));

                            progress.Report(new AppUtil.ProgressInfo(0, -1));
                            // The saved error text goes into the time-out message. For retryable
                            // failures this is usually the URL of the request that failed.
                            MessageBox.Show(String.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_TIME_OUT), mBgProcCtrl.error), AppUtil.Message.GetMessage(AppMessage.MSG_KEY_ERROR_TITLE), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            exitProcess = true;
                        }
                    }
                    else if (mBgProcCtrl.procList[index].status == BgProcItem.STATUS.ERROR)
                    {
                        //リトライ不可のエラーの場合ログ出力後に終了する。
                        AppLog.WritelLog(AppLog.LOG_LEVEL.ERROR, "処理失敗。リトライ不可のエラー");

                        //処理リストのファイルを削除
                        AppUtil.Common.DeleteFile(System.IO.Path.Combine(AppUtil.Config.DocDirPath, FILENAME_CTRL_LIST));
                        // A non-retryable error discards both saved state files, so the next start
                        // builds a fresh step list instead of resuming this one.
                        AppUtil.Common.DeleteFile(System.IO.Path.Combine(AppUtil.Config.DocDirPath, FILENAME_DOWNLOAD_LIST));

                        progress.Report(new AppUtil.ProgressInfo(0, -1));
                        // Unlike the time-out case, the step's error text is shown as the whole
                        // message.
                        MessageBox.Show(mBgProcCtrl.error, AppUtil.Message.GetMessage(AppMessage.MSG_KEY_ERROR_TITLE), MessageBoxButtons.OK, MessageBoxIcon.Error);

                        //ダウンロードファイルのテンポラリ削除。
                        string dlTempDir;
                        // The temp folder to remove depends on the run type: FIRST runs use the
                        // fixed "first" folder, and other runs use the folder named by
                        // mDownloadList.lastDlDate.
                        if (mBgProcCtrl.type == BgProcCtrl.TYPE.FIRST)
                        {
                            dlTempDir = System.IO.Path.Combine(AppUtil.Config.DLTempDirPath, DIR_NAME_FIRST_DOWNLOAD);
                        }
                        else
                        {
                            dlTempDir = System.IO.Path.Combine(AppUtil.Config.DLTempDirPath, mDownloadList.lastDlDate);
                        }

                        // The saved download list was deleted above, so any partly downloaded
                        // files in this folder would never be resumed; they are removed with the
                        // folder.
                        AppUtil.Common.DeleteDirectory(dlTempDir);

                        exitProcess = true;
                    }
                }
                else
                {
                    //正常に処理リスト各処理の実行が完了した場合
                    //処理リストのファイルを削除
                    AppUtil.Common.DeleteFile(System.IO.Path.Combine(AppUtil.Config.DocDirPath, FILENAME_CTRL_LIST));
                    // Every step succeeded, so neither saved state file is needed any more.
                    AppUtil.Common.DeleteFile(System.IO.Path.Combine(AppUtil.Config.DocDirPath, FILENAME_DOWNLOAD_LIST));

                    exitProcess = true;
                    AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "BG処理成功");
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown during the steps is reported as a fatal error and ends the
                // app. This path neither writes nor deletes the state files.
                AppLog.WritelLog(AppLog.LOG_LEVEL.ERROR, "BG処理失敗");
                AppLog.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                MessageBox.Show(string.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_FATAL_ERROR), "BG処理エラー", "予期しないエラーが発生しました。"), AppUtil.Message.GetMessage(AppMessage.MSG_KEY_ERROR_TITLE), MessageBoxButtons.OK, MessageBoxIcon.Error);
                exitProcess = true;
            }

            AppLog.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("End. Exit Process=[{0}]", exitProcess));
            if (exitProcess == true)
            {
                // Ending waits two seconds first. The wait and the call to AppEnd are both skipped
                // when a retry has been scheduled.
                await Task.Delay(2000);
                AppUtil.AppForm.AppEnd();
            }
        }

        /// <summary>
        /// 初回ダウンロード時或いは同期処理時の処理リストを作成する
        /// </summary>
        /// <param name="isFirst">初回ダウンロードフラグ</param>
        private void CreateSyncProcessList(bool isFirst)
        {
            // Chooses the step list for a non-retry run. A saved list from an earlier run takes
            // priority over isFirst, so an unfinished first download is resumed even if the caller
            // now asks for a sync, and the reverse also holds.
            AppLog.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("Start isFirst=[{0}]", isFirst));

            //シリアライズされた処理リストが存在するか確認し、存在する場合はファイルから取得する。
            //存在しない場合はデフォルトの処理リストを作成する。
            object retObj = AppUtil.Common.LoadFromBinaryFile(System.IO.Path.Combine(AppUtil.Config.DocDirPath, FILENAME_CTRL_LIST));
            // When nothing is loaded (null), the static mBgProcCtrl is kept as it is. A list left
            // in memory from an earlier run in the same process therefore also counts as existing.
            if (retObj != null)
            {
                mBgProcCtrl = (BgProcCtrl)retObj;
            }

            //③前回起動時まで正常終了していない処理リストが存在する場合は、同処理リストを実施する。
            if (mBgProcCtrl.type != BgProcCtrl.TYPE.NONE)
            {
                // Unfinished steps go back to NONE with a zero counter, so they get the full retry
                // budget and show their start balloon again. SUCCESS steps are kept and will be
                // skipped.
                for (int i = 0; i < mBgProcCtrl.procList.Count(); i++)
                {
                    if (mBgProcCtrl.procList[i].status != BgProcItem.STATUS.SUCCESS)
                    {
                        mBgProcCtrl.procList[i].status = BgProcItem.STATUS.NONE;
                        mBgProcCtrl.procList[i].retry = 0;
                    }
                }
            }
            //①初回ダウンロードの場合の処理リスト
            else if (isFirst == true)
            {
                AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "BG処理:初回ダウンロード");

                // The time check and authentication come first because the download needs the
                // token, and END closes the connection with that same token.
                mBgProcCtrl.type = BgProcCtrl.TYPE.FIRST;
                mBgProcCtrl.procList.Add(new BgProcItem(BgProcItem.TYPE.SYSTEM_TIME, BgProcItem.STATUS.NONE, 0));
                mBgProcCtrl.procList.Add(new BgProcItem(BgProcItem.TYPE.AUTH, BgProcItem.STATUS.NONE, 0));
                mBgProcCtrl.procList.Add(new BgProcItem(BgProcItem.TYPE.FIRST_DOWNLOAD, BgProcItem.STATUS.NONE, 0));
                mBgProcCtrl.procList.Add(new BgProcItem(BgProcItem.TYPE.END, BgProcItem.STATUS.NONE, 0));
                // The token starts empty and is set by the AUTH step.
                mBgProcCtrl.token = "";
            }
            //②同期処理の場合の処理リスト
            else
            {
                AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "BG処理:同期");

                // The sync list uploads before it downloads, and both steps use the token from
                // AUTH.
                mBgProcCtrl.type = BgProcCtrl.TYPE.SYNC;
                mBgProcCtrl.procList.Add(new BgProcItem(BgProcItem.TYPE.SYSTEM_TIME, BgProcItem.STATUS.NONE, 0));
                mBgProcCtrl.procList.Add(new BgProcItem(BgProcItem.TYPE.AUTH, BgProcItem.STATUS.NONE, 0));
                mBgProcCtrl.procList.Add(new BgProcItem(BgProcItem.TYPE.UPLOAD, BgProcItem.STATUS.NONE, 0));
                mBgProcCtrl.procList.Add(new BgProcItem(BgProcItem.TYPE.DOWNLOAD, BgProcItem.STATUS.NONE, 0));
                mBgProcCtrl.procList.Add(new BgProcItem(BgProcItem.TYPE.END, BgProcItem.STATUS.NONE, 0));
                mBgProcCtrl.token = "";
            }

            AppLog.WritelLog(AppLog.LOG_LEVEL.DEBUG, "End");
        }

        /// <summary>
        /// アップロード処理を実行する
        /// </summary>
        /// <param name="onRetry">リトライフラグ</param>
        /// <param name="token">Token</param>
        /// <param name="progress">プログレスバー進捗度合</param>
        /// <returns></returns>
        private async Task<ResultAppLogic> ExecUpLoad(bool onRetry, string token, IProgress<AppUtil.ProgressInfo> progress)
        {
            // A non-retry call first stages the upload data: it moves pending files into a
            // timestamped temp folder, builds the archives and their list, and adds them to
            // mUploadList. A retry call skips all of that and resends whatever mUploadList still
            // holds unfinished.
            AppLog.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("Start. onRetry=[{0}]", onRetry));
            AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "アップロード処理開始");

            ResultAppLogic ret = new ResultAppLogic();
            ret.result = BgProcItem.STATUS.NONE;

            if (onRetry == false)
            {
                // リトライ処理ではない場合、アップロードファイルの作成を行う。
                DateTime nowTime = DateTime.Now;
                //yyyyMMddHHmmss
                string dateString = nowTime.ToString("yyyyMMddHHmmss");
                // Staging reports progress with start rates 0 and 0.2, and sending with 0.4, so
                // the three phases fill the bar in order.
                string srcDir = System.IO.Path.Combine(AppUtil.Config.ULDirPath, DIR_NAME_UPLOAD_FILES);
                // The temp folder is named from the current local time in yyyyMMddHHmmss form, so
                // each staging run gets its own folder under ULTempDirPath.
                string destDir = System.IO.Path.Combine(AppUtil.Config.ULTempDirPath, dateString);
                List<string> tableList = new List<string>();
                List<string> imageList = new List<string>();

                //アップロード対象ファイルをテンポラリフォルダへ移動する。
                if (await AppUtil.Common.MoveUploadFilesToTempDirectory(srcDir, destDir, new MoveDirectryProgressInfo(progress, startRate: 0, maxRate: 0.2f)) == false)
                {
                    ret.result = BgProcItem.STATUS.ERROR;
                }
                //コピーしたテンポラリフォルダから圧縮対象ファイルを格納する一時フォルダを作成し、それらのファイル名をTxtファイルに保存する。

                else if (await AppUtil.Common.CreatUploadFile(destDir, FILENAME_UPLOAD_LIST_CSV, FILEPREFIX_UPLOAD_TABLES,
                                            FILEPREFIX_UPLOAD_Y_FOLDER, FILEPREFIX_UPLOAD_Y_KANJI,
                                            FILEPREFIX_UPLOAD_T_FOLDER, FILEPREFIX_UPLOAD_T_KANJI, dateString, new MoveDirectryProgressInfo(progress, startRate: 0.2f, maxRate: 0.2f)) == false)
                {
                    ret.result = BgProcItem.STATUS.ERROR;
                }
                //テンポラリフォルダ内の圧縮対象ファイルのファイル名から以下情報でリスト化する。
                //・「StudyHistory」で始まるもの
                //・「y_kanji_」で始まるもの
                //・「t_kanji_」で始まるもの
                else if (AppUtil.Common.GetUploadFileList(AppUtil.Config.ULTempDirPath, FILEPREFIX_UPLOAD_TABLES,
                                    FILEPREFIX_UPLOAD_Y_KANJI, FILEPREFIX_UPLOAD_T_KANJI, ref tableList, ref imageList) == false)
                {
                    ret.result = BgProcItem.STATUS.ERROR;
                }
                else
                {
                    //アップロードリストを作成
                    for (int index = 0; index < tableList.Count(); index++)
                    {
                        // The lists come from scanning all of ULTempDirPath, not only destDir.
                        // They are appended to the static lists, which are not cleared first.
                        mUploadList.tableZipList.Add(new RequestItem(false, tableList[index], RequestItem.STATUS.NONE, 0));
                    }

                    for (int index = 0; index < imageList.Count(); index++)
                    {
                        mUploadList.kanjiImageZipList.Add(new RequestItem(false, imageList[index], RequestItem.STATUS.NONE, 0));
                    }

                    //アップロード対象ファイルがなく、かつテンポラリフォルダにファイルが存在している場合はアップロード済フォルダへ移動する
                    if (mUploadList.tableZipList.Count == 0)
                    {
                        // Only the table list is checked. When it is empty, any files left in
                        // destDir are moved straight to the uploaded folder, because a successful
                        // table upload is what moves folders there otherwise.
                        if (AppUtil.Common.isExistFilesUnderDirectory(destDir))
                        {
                            string uploadedDir = System.IO.Path.Combine(AppUtil.Config.ULDirPath, DIR_NAME_UPLOADED);
                            if (AppUtil.Common.MoveUploadedIdsFile(destDir, uploadedDir) == false)
                            {
                                ret.result = BgProcItem.STATUS.ERROR;
                            }
                        }
                    }
                }

                // Any staging failure is ERROR, so it is never retried and the step returns before
                // sending anything.
                if (ret.result == BgProcItem.STATUS.ERROR)
                {
                    ret.errorMessage = string.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_FATAL_ERROR), "アップロードエラー", "アップロードファイルの作成に失敗しました。");
                    return ret;
                }
            }
            //アップロード処理
            MoveDirectryProgressInfo progressInfo = new MoveDirectryProgressInfo(progress, startRate: 0.4f, maxRate: 0.6f);
            // When both lists are empty there is nothing to send; progress is reported as complete
            // and the step ends as SUCCESS.
            if ((mUploadList.tableZipList.Count() == 0) && (mUploadList.kanjiImageZipList.Count() == 0))
            {
                AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "アップロード対象ファイルが存在しないため処理終了。");
                progress.Report(new AppUtil.ProgressInfo(1, 1));
            }
            else
            {
                //通常ファイルのアップロード
                for (int index = 0; index < mUploadList.tableZipList.Count(); index++)
                {
                    // Entries already at SUCCESS are skipped, so a retry resends starting from the
                    // first unfinished table archive.
                    if (mUploadList.tableZipList[index].status != RequestItem.STATUS.SUCCESS)
                    {
                        WebApiCtrl.ERROR_CODE retCode = await mWebApiCtrl.RequestUpload(token, mUploadList.tableZipList[index].name, AppUtil.Config.AplVersion);
                        if (retCode == WebApiCtrl.ERROR_CODE.NORMAL)
                        {
                            // Once a table archive is accepted, its whole containing folder is
                            // moved to the uploaded folder, not just the archive file.
                            string dirName = System.IO.Path.GetDirectoryName(mUploadList.tableZipList[index].name);
                            string uploadedDir = System.IO.Path.Combine(AppUtil.Config.ULDirPath, DIR_NAME_UPLOADED);
                            if (AppUtil.Common.MoveUploadedIdsFile(dirName, uploadedDir) == false)
                            {
                                //メインファイルのアップロードは完了しているが、移動に失敗した場合はアップロード失敗とみなす。
                                ret.result = BgProcItem.STATUS.ERROR;
                                ret.errorMessage = string.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_FATAL_ERROR), "アップロードエラー", "アップロード済ファイルの移動に失敗しました。");
                                break;
                            }

                            mUploadList.tableZipList[index].status = RequestItem.STATUS.SUCCESS;
                        }
                        else
                        {
                            // ERROR_TOKEN is final. Any other failure can be retried; it stops at
                            // this entry and leaves the later entries untouched for the retry.
                            if (retCode == WebApiCtrl.ERROR_CODE.ERROR_TOKEN)
                            {
                                mUploadList.tableZipList[index].status = RequestItem.STATUS.ERROR;
                                ret.result = BgProcItem.STATUS.ERROR;
                                ret.errorMessage = AppUtil.Message.GetMessage(AppMessage.MSG_KEY_DATA_UPLOAD_ERROR);
                                break;
                            }
                            else
                            {
                                mUploadList.tableZipList[index].status = RequestItem.STATUS.RETRY;
                                ret.result = BgProcItem.STATUS.RETRY;
                                ret.errorMessage = mWebApiCtrl.GetUrlForUpload();
                                break;
                            }
                        }

                        //進捗バー更新
                        int max = mUploadList.tableZipList.Count() + mUploadList.kanjiImageZipList.Count();
                        // Progress counts tables and images together. With 3 tables and 2 images,
                        // finishing table index 1 reports step 2 of 5.
                        int step = index + 1;
                        progressInfo.Report(max, step);
                    }
                }

                //画像ファイルのアップロード
                if (ret.result == BgProcItem.STATUS.NONE)
                {
                    // Images are sent only when every table archive succeeded. A table RETRY or
                    // ERROR skips the image loop.
                    for (int index = 0; index < mUploadList.kanjiImageZipList.Count(); index++)
                    {
                        if (mUploadList.kanjiImageZipList[index].status != RequestItem.STATUS.SUCCESS)
                        {
                            // Before each image, a connection check is tried up to MaxRetryCount +
                            // 1 times with a random wait after each failure; with MaxRetryCount 3
                            // that is four checks. ERROR_TOKEN ends the checks at once.
                            bool doImageUpload = false;

                            //画像アップロード前にネットワークへの接続可否を確認する
                            for (int retryCount = 0; retryCount <= AppUtil.Config.MaxRetryCount; retryCount++)
                            {
                                WebApiCtrl.ERROR_CODE retCode = await mWebApiCtrl.RequestCheck(token);
                                if (retCode == WebApiCtrl.ERROR_CODE.NORMAL)
                                {
                                    doImageUpload = true;
                                    break;
                                }
                                else
                                {
                                    if (retCode == WebApiCtrl.ERROR_CODE.ERROR_TOKEN)
                                    {
                                        //ネットワーク接続不可状態である場合は、画像アップロードは実施せずに処理を終了する
                                        break;
                                    }
                                    else
                                    {
                                        await Task.Delay(AppUtil.Common.GetRandowWaitMillSeconds());
                                    }
                                }
                            }

                            // If no check succeeds, the image loop ends but the result stays NONE,
                            // so the step still ends as SUCCESS with the remaining images unsent.
                            if (doImageUpload == false)
                            {
                                AppLog.WritelLog(AppLog.LOG_LEVEL.WARN, "通信可能確認要求失敗。画像アップロード処理のためアップロード完了扱い。");
                                break;
                            }

                            WebApiCtrl.ERROR_CODE retCodeZip = await mWebApiCtrl.RequestImageUpload(token, mUploadList.kanjiImageZipList[index].name, AppUtil.Config.AplVersion);
                            if (retCodeZip == WebApiCtrl.ERROR_CODE.NORMAL)
                            {
                                mUploadList.kanjiImageZipList[index].status = RequestItem.STATUS.SUCCESS;
                            }
                            else
                            {
                                // For images, a token error also counts as completion: the loop
                                // ends without setting ERROR.
                                if (retCodeZip == WebApiCtrl.ERROR_CODE.ERROR_TOKEN)
                                {
                                    //画像ファイルの要求トークン不正は、画像ファイルアップロードを完了扱いとする
                                    AppLog.WritelLog(AppLog.LOG_LEVEL.WARN, "画像アップロード要求トークンエラー。画像アップロード処理のためアップロード完了扱い。");
                                    break;
                                }
                                else
                                {
                                    // The image retry counter is compared here but increased by
                                    // ExecBgProcess. Below MaxRetryCount the step becomes RETRY;
                                    // at the limit the failure is only logged and the step ends as
                                    // SUCCESS.
                                    if (mUploadList.kanjiImageZipList[index].retry < AppUtil.Config.MaxRetryCount)
                                    {
                                        mUploadList.kanjiImageZipList[index].status = RequestItem.STATUS.RETRY;
                                        ret.result = BgProcItem.STATUS.RETRY;
                                    }
                                    else
                                    {
                                        AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "画像アップロード。リトライ最大回数実施でも未完了。画像アップロード処理のためアップロード完了扱い。");
                                    }
                                    break;
                                }
                            }

                            //進捗バー更新
                            int max = mUploadList.tableZipList.Count() + mUploadList.kanjiImageZipList.Count();
                            // Image steps continue after all the tables. With 3 tables and 2
                            // images, image index 0 reports step 4 of 5.
                            int step = mUploadList.tableZipList.Count() + index + 1;
                            progressInfo.Report(max, step);
                        }
                    }
                }
            }

            //空のテンポラリフォルダを削除
            AppUtil.Common.DeleteEmptyDirectory(AppUtil.Config.ULTempDirPath);

            // Every sending outcome gets here, after empty temp folders have been removed. Only a
            // result still at NONE becomes SUCCESS, after a one-second pause and a (0, -1)
            // progress report.
            if (ret.result == BgProcItem.STATUS.NONE)
            {
                await Task.Delay(1000);
                progress.Report(new AppUtil.ProgressInfo(0, -1));

                ret.result = BgProcItem.STATUS.SUCCESS;

                AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "アップロード処理成功");
            }

            AppLog.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("End. ret.result=[{0}], ret.errorMessage=[{1}]", ret.result, ret.errorMessage));

            return ret;
        }

        /// <summary>
        /// 初回ダウンロード処理を実行する
        /// </summary>
        /// <param name="onRetry">リトライフラグ</param>
        /// <param name="token">Token</param>
        /// <param name="progress">プログレスバー進捗度合</param>
        /// <returns></returns>
        private async Task<ResultAppLogic> ExecFirstDownLoad(bool onRetry, string token, IProgress<AppUtil.ProgressInfo> progress)
        {
            // Fetches the user's data list, downloads and unzips each listed file into the fixed
            // "first" temp folder, then moves that folder's contents into the download folder. The
            // progress scale counts the list fetch as one step plus one step per file.
            AppLog.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("Start. onRetry=[{0}]", onRetry));
            AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "初回ダウンロード処理開始");

            ResultAppLogic ret = new ResultAppLogic();
            ret.result = BgProcItem.STATUS.NONE;

            bool createNewDlList = false;

            //シリアライズされたダウンロードリストが存在するか確認し、存在する場合はファイルから取得する。
            //存在しない場合は初回ダウンロードのダウンロードリストを作成する。
            object retObj = AppUtil.Common.LoadFromBinaryFile(System.IO.Path.Combine(AppUtil.Config.DocDirPath, FILENAME_DOWNLOAD_LIST));
            // The saved list is read on every call but used only by a non-retry call. A retry
            // keeps the in-memory list and builds a new one only when that list is empty.
            if (onRetry == true)
            {
                //リトライによる処理順の場合はダウンロードリストは作成済みの想定なので改めて作成は実施しない。
                if (mDownloadList.fileList.Count() == 0)
                {
                    //ダウンロードリストが作成されていない場合は、作成処理を実施する必要がある。
                    createNewDlList = true;
                }
            }
            else
            {
                if (retObj != null)
                {
                    mDownloadList = (DownloadList)retObj;
                }

                // A loaded list with no files is treated as no list at all: a new one is requested
                // and dlListRetryCount is reset.
                if (mDownloadList.fileList.Count() == 0)
                {
                    createNewDlList = true;
                    mDownloadList.dlListRetryCount = 0;
                }
                else
                {
                    //ダウンロードリストがある場合は、その内容に従ってダウンロードを実施する。
                    //（リトライ回数の情報はクリアしておく）
                    int successCount = 0;
                    // Resuming a saved list keeps finished files and resets the others to NONE
                    // with zero retries. For example, 4 files with 2 at SUCCESS report step 3 of
                    // 5.
                    for (int i = 0; i < mDownloadList.fileList.Count; i++)
                    {
                        if (mDownloadList.fileList[i].status != RequestItem.STATUS.SUCCESS)
                        {
                            mDownloadList.fileList[i].status = RequestItem.STATUS.NONE;
                            mDownloadList.fileList[i].retry = 0;
                        }
                        else
                        {
                            successCount += 1;
                        }
                    }

                    int max = mDownloadList.fileList.Count() + 1;
                    int step = (1 + successCount);
                    progress.Report(new AppUtil.ProgressInfo(max, step));
                }
            }

            if (createNewDlList == true)
            {
                // The list is cleared before the request, so a failed request leaves it empty.
                // ExecBgProcess then counts the retry on the step rather than on individual files.
                mDownloadList.fileList.Clear();

                WebApiCtrl.ResultUserDataList retUserDataList = await mWebApiCtrl.RequestUserDownloadList(token);
                if (retUserDataList.result == WebApiCtrl.ERROR_CODE.NORMAL)
                {
                    mDownloadList.dlListID = retUserDataList.info.downloadListId;
                    string firstDlTempDir = System.IO.Path.Combine(AppUtil.Config.DLTempDirPath, DIR_NAME_FIRST_DOWNLOAD);
                    for (int index = 0; index < retUserDataList.info.tables.Count(); index++)
                    {
                        // Names that would resolve outside the "first" temp folder are logged and
                        // dropped; the others are downloaded into that folder.
                        if (IsInsideDirectory(firstDlTempDir, retUserDataList.info.tables[index].name))
                        {
                            mDownloadList.fileList.Add(new RequestItem(false, retUserDataList.info.tables[index].name, RequestItem.STATUS.NONE, 0));
                        }
                        else
                        {
                            AppLog.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("ファイル名不正のためダウンロードリストへは追加しない。[{0}]", retUserDataList.info.tables[index].name));
                        }
                    }

                    //テンポラリフォルダ名指定で固定：ダウンロード処理ではテンポラリフォルダのサブフォルダでやり取り実施したのち、ダウンロードフォルダにコピーしコピー元のフォルダは削除する
                    if (AppUtil.Common.CreateSubDirectory(AppUtil.Config.DLTempDirPath, DIR_NAME_FIRST_DOWNLOAD) == false)
                    {
                        // Failing to create the temp folder is ERROR, so no file is downloaded and
                        // the step is not retried.
                        ret.result = BgProcItem.STATUS.ERROR;
                        ret.errorMessage = string.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_FATAL_ERROR), "初回ダウンロードエラー", "ダウンロード用のテンポラリフォルダの作成に失敗しました。");

                    }
                    else
                    {
                        // Step 1 of count + 1 marks the list fetch as done; with 3 files this
                        // reports 1 of 4.
                        int max = mDownloadList.fileList.Count() + 1;
                        int step = 1;
                        progress.Report(new AppUtil.ProgressInfo(max, step));
                    }
                }
                else
                {
                    // ERROR_TOKEN is final. Any other failure to get the list can be retried, with
                    // the list URL as the error text.
                    if (retUserDataList.result == WebApiCtrl.ERROR_CODE.ERROR_TOKEN)
                    {
                        ret.result = BgProcItem.STATUS.ERROR;
                        ret.errorMessage = AppUtil.Message.GetMessage(AppMessage.MSG_KEY_USER_DATA_DOWNLOAD_ERROR);
                    }
                    else
                    {
                        ret.result = BgProcItem.STATUS.RETRY;
                        ret.errorMessage = mWebApiCtrl.GetUrlForUserDownloadList();
                    }
                }
            }

            // Downloads run only when the list was loaded or fetched without error. Files are
            // handled in order, and the first failure stops the loop.
            if (ret.result == BgProcItem.STATUS.NONE)
            {
                for (int itemIndex = 0; itemIndex < mDownloadList.fileList.Count(); itemIndex++)
                {
                    if (mDownloadList.fileList[itemIndex].status != RequestItem.STATUS.SUCCESS)
                    {
                        string dlTempDir = System.IO.Path.Combine(AppUtil.Config.DLTempDirPath, DIR_NAME_FIRST_DOWNLOAD);
                        // Each file is downloaded into the "first" temp folder and expected there
                        // as its name plus ".zip"; that zip is then unzipped into the same folder.
                        WebApiCtrl.ERROR_CODE retCode = await mWebApiCtrl.RequestUserDataDownload(token, mDownloadList.fileList[itemIndex].name, mDownloadList.dlListID, dlTempDir);
                        if (retCode == WebApiCtrl.ERROR_CODE.NORMAL)
                        {
                            string zipFilePath = System.IO.Path.Combine(AppUtil.Config.DLTempDirPath, DIR_NAME_FIRST_DOWNLOAD, mDownloadList.fileList[itemIndex].name) + ".zip";
                            string destDir = System.IO.Path.Combine(AppUtil.Config.DLTempDirPath, DIR_NAME_FIRST_DOWNLOAD);
                            if (AppUtil.Common.UnzipFile(zipFilePath, destDir) == true)
                            {
                                mDownloadList.fileList[itemIndex].status = RequestItem.STATUS.SUCCESS;
                            }
                            else
                            {
                                //テンポラリフォルダ内のデータファイルが正常な状態ではないため、ファイルを削除する。
                                AppUtil.Common.DeleteFile(zipFilePath);
                                // A failed unzip removes the zip and the name.csv it may have
                                // partly written, then marks the file for retry.
                                AppUtil.Common.DeleteFile(System.IO.Path.Combine(destDir, mDownloadList.fileList[itemIndex].name + ".csv"));

                                mDownloadList.fileList[itemIndex].status = RequestItem.STATUS.RETRY;
                                ret.result = BgProcItem.STATUS.RETRY;
                                ret.errorMessage = mWebApiCtrl.GetUrlForUserDataDownload();
                                break;
                            }
                        }
                        else
                        {
                            if (retCode == WebApiCtrl.ERROR_CODE.ERROR_TOKEN)
                            {
                                mDownloadList.fileList[itemIndex].status = RequestItem.STATUS.ERROR;
                                ret.result = BgProcItem.STATUS.ERROR;
                                ret.errorMessage = AppUtil.Message.GetMessage(AppMessage.MSG_KEY_USER_DATA_DOWNLOAD_ERROR);
                                break;
                            }
                            else
                            {
                                mDownloadList.fileList[itemIndex].status = RequestItem.STATUS.RETRY;
                                ret.result = BgProcItem.STATUS.RETRY;
                                ret.errorMessage = mWebApiCtrl.GetUrlForUserDataDownload();
                                break;
                            }
                        }

                        //進捗バー更新
                        int max = mDownloadList.fileList.Count() + 1;
                        // itemIndex + 2 counts the list fetch plus the files up to and including
                        // this one. With 3 files, file index 0 reports 2 of 4.
                        int step = itemIndex + 2;
                        progress.Report(new AppUtil.ProgressInfo(max, step));
                    }
                }

                // The temp folder is moved to DLDirPath/first only when it contains files. An
                // empty folder is deleted and the step still succeeds.
                if (ret.result == BgProcItem.STATUS.NONE)
                {
                    //テンポラリフォルダ情報に基づいてダウンロードフォルダへのコピーを実施する。
                    string srcDir = System.IO.Path.Combine(AppUtil.Config.DLTempDirPath, DIR_NAME_FIRST_DOWNLOAD);
                    string destDir = System.IO.Path.Combine(AppUtil.Config.DLDirPath, DIR_NAME_FIRST_DOWNLOAD);

                    //ディレクトリ内にファイルが存在するかしないか
                    if (AppUtil.Common.isExistFilesUnderDirectory(srcDir) == false)
                    {
                        //存在しない場合はダウンロード対象ファイルなしとみなす。
                        AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "初回ダウンロードテンポラリフォルダへファイルが存在しないためフォルダ削除。");
                        AppUtil.Common.DeleteDirectory(srcDir);
                    }
                    else if (await AppUtil.Common.MoveDownloadFilesToDirectory(srcDir, destDir, null) == false)
                    {
                        // A failed move is ERROR. No progress object is passed to this move.
                        ret.result = BgProcItem.STATUS.ERROR;
                        ret.errorMessage = string.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_FATAL_ERROR), "初回ダウンロードエラー", "ダウンロードフォルダへのファイル移動に失敗しました。");
                    }
                }
            }

            if (ret.result == BgProcItem.STATUS.NONE)
            {
                await Task.Delay(1000);
                progress.Report(new AppUtil.ProgressInfo(0, -1));

                ret.result = BgProcItem.STATUS.SUCCESS;

                AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "初回ダウンロード処理成功");
            }

            AppLog.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("End. ret.result=[{0}], ret.errorMessage=[{1}]", ret.result, ret.errorMessage));

            return ret;
        }

        /// <summary>
        /// ダウンロード処理を実行する
        /// </summary>
        /// <param name="onRetry">リトライフラグ</param>
        /// <param name="token">Token</param>
        /// <param name="progress">プログレスバー進捗度合</param>
        /// <returns></returns>
        private async Task<ResultAppLogic> ExecDownLoad(bool onRetry, string token, IProgress<AppUtil.ProgressInfo> progress)
        {
            // Incremental download: asks for changes since the configured last download date,
            // downloads tables and modules into a temp folder named after the list's creation
            // date, moves that folder into DLDirPath, and then updates the config's date and
            // versions. File progress uses start rate 0 and max rate 0.7; the final move uses 0.7
            // and 0.3.
            AppLog.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("Start. onRetry=[{0}]", onRetry));
            AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "ダウンロード処理開始");

            ResultAppLogic ret = new ResultAppLogic();
            ret.result = BgProcItem.STATUS.NONE;

            // Number of passes of the loop below: one normally, two when a saved list has to be
            // finished before a new one is requested.
            int downloadProcMax = 1;
            bool createNewDlList = false;

            //シリアライズされたダウンロードリストが存在するか確認し、存在する場合はファイルから取得する。
            //存在しない場合は処理を行わない。
            object retObj = AppUtil.Common.LoadFromBinaryFile(System.IO.Path.Combine(AppUtil.Config.DocDirPath, FILENAME_DOWNLOAD_LIST));
            // A retry keeps the in-memory list; a non-retry call takes the saved list when one
            // exists.
            if (onRetry == true)
            {
                //リトライによる処理順の場合はダウンロードリストは作成済みの想定なので改めて作成は実施しない。
                if (mDownloadList.fileList.Count() == 0)
                {
                    //ダウンロードリストが作成されていない場合は、作成処理を実施する必要がある。
                    createNewDlList = true;
                }
            }
            else
            {
                if (retObj != null)
                {
                    mDownloadList = (DownloadList)retObj;
                }

                if (mDownloadList.fileList.Count() == 0)
                {
                    //ダウンロードリストが存在しない、リストの中にあるダウンロードファイルリストが0件の場合は
                    //新規にダウンロードリストを作成する。
                    createNewDlList = true;
                    // For a new list, the date and versions start out as the config values, which
                    // are also what the request below sends. They are replaced by the server's
                    // values once the list arrives.
                    mDownloadList.dlListRetryCount = 0;
                    mDownloadList.moduleVersion = AppUtil.Config.ModuleVersion;
                    mDownloadList.kanjiVersion = AppUtil.Config.KanjiVersion;
                    mDownloadList.lastDlDate = AppUtil.Config.LastDLDate;
                }
                else
                {
                    //ダウンロードリストがある場合は、その内容に従ってダウンロードを実施する。
                    //（リトライ回数の情報はクリアしておく）
                    int successCount = 0;
                    // Same resume rule as the first download: unfinished files restart at NONE
                    // with zero retries, and progress starts at 1 + finished count out of count +
                    // 1.
                    for (int i = 0; i < mDownloadList.fileList.Count; i++)
                    {
                        if (mDownloadList.fileList[i].status != RequestItem.STATUS.SUCCESS)
                        {
                            mDownloadList.fileList[i].status = RequestItem.STATUS.NONE;
                            mDownloadList.fileList[i].retry = 0;
                        }
                        else
                        {
                            successCount += 1;
                        }
                    }

                    int max = mDownloadList.fileList.Count() + 1;
                    int step = (1 + successCount);
                    progress.Report(new AppUtil.ProgressInfo(max: max, value: step, startRate: 0, maxRate: 0.7f));
                }
            }

            // This test uses the file loaded above regardless of onRetry, so a retry also makes
            // two passes when a non-empty saved list exists. Pass one finishes the current list;
            // pass two requests a new list using the config date updated by pass one.
            if ((retObj != null) && (((DownloadList)retObj).fileList.Count() != 0))
            {
                //シリアライズされたダウンロードリストが存在する場合は、その内容に従ったダウンロードの後に
                //新規ダウンロードリストによるダウンロードを実施するため、ダウンロード処理の回数は2回の想定
                downloadProcMax = 2;
            }

            // Counts only passes that finished with their files moved and the config updated.
            int dlCount = 0;
            // Every break inside this loop ends all passes, with ret.result already set to ERROR
            // or RETRY.
            while (dlCount < downloadProcMax)
            {
                AppLog.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("dlCount=[{0}], downloadProcMax=[{1}]", dlCount, downloadProcMax));

                if (createNewDlList == true)
                {
                    // Cleared first so that a failed request leaves an empty list, which makes
                    // ExecBgProcess count the retry on the step rather than on individual files.
                    mDownloadList.fileList.Clear();

                    // Sends the config's last download date and versions, which the previous pass
                    // may have just updated.
                    WebApiCtrl.ResultDownloadList retDownloadList = await mWebApiCtrl.RequestDownloadList(token, AppUtil.Config.LastDLDate, AppUtil.Config.ModuleVersion, AppUtil.Config.KanjiVersion, AppUtil.Config.AplVersion);
                    if (retDownloadList.result == WebApiCtrl.ERROR_CODE.NORMAL)
                    {
                        // createDateTime becomes a folder name under both the temp folder and the
                        // download folder, so it must resolve inside each of them. Otherwise the
                        // step fails as ERROR and is not retried.
                        if ((IsInsideDirectory(AppUtil.Config.DLTempDirPath, retDownloadList.info.createDateTime) == false) ||
                            (IsInsideDirectory(AppUtil.Config.DLDirPath, retDownloadList.info.createDateTime) == false))
                        {
                            AppLog.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("ダウンロードリスト作成日時不正。[{0}]", retDownloadList.info.createDateTime));
                            ret.result = BgProcItem.STATUS.ERROR;
                            ret.errorMessage = string.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_FATAL_ERROR), "ダウンロードエラー", "ダウンロード用のテンポラリフォルダの作成に失敗しました。");

                            break;
                        }

                        // The server's values replace those taken from the config. They reach the
                        // config only after this list's files have been moved.
                        mDownloadList.dlListID = retDownloadList.info.downloadListId;
                        mDownloadList.lastDlDate = retDownloadList.info.createDateTime;
                        mDownloadList.moduleVersion = retDownloadList.info.moduleVersion;
                        mDownloadList.kanjiVersion = retDownloadList.info.kanjiVersion;

                        string listTempDir = System.IO.Path.Combine(AppUtil.Config.DLTempDirPath, mDownloadList.lastDlDate);
                        // Table entries get isModule false and module entries below get true; the
                        // flag decides the unzip target and the cleanup after a failed unzip.
                        for (int index = 0; index < retDownloadList.info.tables.Count(); index++)
                        {
                            // Table names are checked against the folder named after the list
                            // date, which is the folder their files are written into.
                            if (IsInsideDirectory(listTempDir, retDownloadList.info.tables[index].name))
                            {
                                mDownloadList.fileList.Add(new RequestItem(false, retDownloadList.info.tables[index].name, RequestItem.STATUS.NONE, 0));
                            }
                            else
                            {
                                AppLog.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("ファイル名不正のためダウンロードリストへは追加しない。[{0}]", retDownloadList.info.tables[index].name));
                            }
                        }

                        // Options REGIST, UPDATE and CHANGE_ORDER are downloaded as modules, DELETE is
                        // skipped, and any other value is logged and skipped.
                        for (int index = 0; index < retDownloadList.info.modules.Count(); index++)
                        {
                            //削除対象ファイルはここでは取得するが、処理としては上書き対象ファイルのみ行うために、削除は行わない。
                            //ここでズラズラとリストした情報を、のちほどモジュール情報のCSVファイルとして出力する。
                            if ((retDownloadList.info.modules[index].option == WebApiCtrl.RESPONSE_MOD_STATUS_REGIST) ||
                                (retDownloadList.info.modules[index].option == WebApiCtrl.RESPONSE_MOD_STATUS_UPDATE) ||
                                (retDownloadList.info.modules[index].option == WebApiCtrl.RESPONSE_MOD_STATUS_CHANGE_ORDER))
                            {
                                // Module names are checked against the same list temp folder as
                                // the tables.
                                if (IsInsideDirectory(listTempDir, retDownloadList.info.modules[index].name))
                                {
                                    mDownloadList.fileList.Add(new RequestItem(true, retDownloadList.info.modules[index].name, RequestItem.STATUS.NONE, 0));
                                }
                                else
                                {
                                    AppLog.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("モジュール名不正のためダウンロードリストへは追加しない。[{0}]", retDownloadList.info.modules[index].name));
                                }
                            }
                            else if (retDownloadList.info.modules[index].option == WebApiCtrl.RESPONSE_MOD_STATUS_DELETE)
                            {
                                AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, string.Format("削除モジュールのためダウンロードリストへは追加しない。moduleId=[{0}]", retDownloadList.info.modules[index].name));
                            }
                            else
                            {
                                AppLog.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("モジュール状態不正のためダウンロードリストへは追加しない。[{0}]", retDownloadList.info.modules[index].option));
                            }
                        }

                        //テンポラリフォルダ名指定で固定：ダウンロード処理ではテンポラリフォルダのサブフォルダでやり取り実施したのち、ダウンロードフォルダにコピーしコピー元のフォルダは削除する
                        if (AppUtil.Common.CreateSubDirectory(AppUtil.Config.DLTempDirPath, mDownloadList.lastDlDate) == false)
                        {
                            ret.result = BgProcItem.STATUS.ERROR;
                            ret.errorMessage = string.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_FATAL_ERROR), "ダウンロードエラー", "ダウンロード用のテンポラリフォルダの作成に失敗しました。");

                            break;
                        }

                        // The CSV is written from the full module list, including DELETE entries and the
                        // names rejected above.
                        if (retDownloadList.info.modules.Count() != 0)
                        {
                            //更新対象モジュールが存在する場合はモジュール情報のCSVをテンポラリフォルダへ出力する。
                            string targetPath = System.IO.Path.Combine(AppUtil.Config.DLTempDirPath, mDownloadList.lastDlDate, FILENAME_MODULE_LIST);
                            // A failure to write the module CSV is ERROR and ends all passes.
                            if (AppUtil.Common.CreateModuleListCsvFile(targetPath, retDownloadList.info.modules) == false)
                            {
                                ret.result = BgProcItem.STATUS.ERROR;
                                ret.errorMessage = string.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_FATAL_ERROR), "ダウンロードエラー", "モジュール情報のCSVファイル出力に失敗しました。");

                                break;
                            }
                        }

                        // An empty list is only logged. The pass still goes on to the move step
                        // and to updating the config values.
                        if (mDownloadList.fileList.Count() == 0)
                        {
                            AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "ダウンロード対象ファイルなし。");
                        }

                        // With 5 files this reports 1 of 6, within the 0 to 0.7 part of the bar.
                        int max = mDownloadList.fileList.Count() + 1;
                        int step = 1;
                        progress.Report(new AppUtil.ProgressInfo(max: max, value: step, startRate: 0, maxRate: 0.7f));
                        // A fixed wait of FileDownloadStartIntervalSecond seconds separates
                        // getting the list from the first file request.
                        await Task.Delay(AppUtil.Config.FileDownloadStartIntervalSecond * 1000);
                    }
                    else
                    {
                        // ERROR_TOKEN is final. Any other failure can be retried, with the list
                        // URL as the error text.
                        if (retDownloadList.result == WebApiCtrl.ERROR_CODE.ERROR_TOKEN)
                        {
                            ret.result = BgProcItem.STATUS.ERROR;
                            ret.errorMessage = AppUtil.Message.GetMessage(AppMessage.MSG_KEY_DATA_DOWNLOAD_ERROR);
                            break;
                        }
                        else
                        {
                            ret.result = BgProcItem.STATUS.RETRY;
                            ret.errorMessage = mWebApiCtrl.GetUrlForDownloadList();
                            break;
                        }
                    }
                }

                // Files are handled in list order and SUCCESS entries are skipped. The first
                // failure stops the loop and leaves later files at their current status.
                for (int itemIndex = 0; itemIndex < mDownloadList.fileList.Count(); itemIndex++)
                {
                    if (mDownloadList.fileList[itemIndex].status != RequestItem.STATUS.SUCCESS)
                    {
                        string dlTempDir = System.IO.Path.Combine(AppUtil.Config.DLTempDirPath, mDownloadList.lastDlDate);
                        // The list ID and the isModule flag are passed with each request, so
                        // tables and modules go through the same call.
                        WebApiCtrl.ERROR_CODE retCode = await mWebApiCtrl.RequestDataDownload(token, mDownloadList.fileList[itemIndex].name, mDownloadList.dlListID,
                                                                                              dlTempDir, mDownloadList.fileList[itemIndex].isModule);
                        if (retCode == WebApiCtrl.ERROR_CODE.NORMAL)
                        {
                            string zipFilePath = System.IO.Path.Combine(AppUtil.Config.DLTempDirPath, mDownloadList.lastDlDate, mDownloadList.fileList[itemIndex].name) + ".zip";
                            string destDir = "";
                            // A module is unzipped into its own folder, named after the module,
                            // under the list temp folder; a table is unzipped straight into the
                            // list temp folder.
                            if (mDownloadList.fileList[itemIndex].isModule == true)
                            {
                                destDir = System.IO.Path.Combine(AppUtil.Config.DLTempDirPath, mDownloadList.lastDlDate, mDownloadList.fileList[itemIndex].name);
                            }
                            else
                            {
                                destDir = System.IO.Path.Combine(AppUtil.Config.DLTempDirPath, mDownloadList.lastDlDate);
                            }

                            if (AppUtil.Common.UnzipFile(zipFilePath, destDir) == true)
                            {
                                mDownloadList.fileList[itemIndex].status = RequestItem.STATUS.SUCCESS;
                            }
                            else
                            {
                                //テンポラリフォルダ内のデータファイルが正常な状態ではないため、ファイルを削除する。
                                AppUtil.Common.DeleteFile(zipFilePath);
                                // Cleanup follows the unzip target: a module loses its whole
                                // folder and a table only its name.csv, so the retry unzips into
                                // an emptied target.
                                if (mDownloadList.fileList[itemIndex].isModule == true)
                                {
                                    AppUtil.Common.DeleteDirectory(destDir);
                                }
                                else
                                {
                                    AppUtil.Common.DeleteFile(System.IO.Path.Combine(destDir, mDownloadList.fileList[itemIndex].name + ".csv"));
                                }

                                mDownloadList.fileList[itemIndex].status = RequestItem.STATUS.RETRY;
                                ret.result = BgProcItem.STATUS.RETRY;
                                ret.errorMessage = mWebApiCtrl.GetUrlForDataDownload();
                                break;
                            }
                        }
                        else
                        {
                            if (retCode == WebApiCtrl.ERROR_CODE.ERROR_TOKEN)
                            {
                                mDownloadList.fileList[itemIndex].status = RequestItem.STATUS.ERROR;
                                ret.result = BgProcItem.STATUS.ERROR;
                                ret.errorMessage = AppUtil.Message.GetMessage(AppMessage.MSG_KEY_DATA_DOWNLOAD_ERROR);
                                break;
                            }
                            else
                            {
                                mDownloadList.fileList[itemIndex].status = RequestItem.STATUS.RETRY;
                                ret.result = BgProcItem.STATUS.RETRY;
                                ret.errorMessage = mWebApiCtrl.GetUrlForDataDownload();
                                break;
                            }
                        }

                        //進捗バー更新
                        int max = mDownloadList.fileList.Count() + 1;
                        // Same scale as the first download, with the list fetch counted as step 1.
                        // With 4 files, file index 2 reports 4 of 5.
                        int step = itemIndex + 2;
                        progress.Report(new AppUtil.ProgressInfo(max: max, value: step, startRate: 0, maxRate: 0.7f));
                    }
                }

                // A failure ends all passes before the move, so files already unzipped stay in the
                // temp folder and the config date is not advanced.
                if (ret.result != BgProcItem.STATUS.NONE)
                {
                    break;
                }

                //テンポラリフォルダ情報に基づいてダウンロードフォルダへのコピーを実施する。
                string srcDir = System.IO.Path.Combine(AppUtil.Config.DLTempDirPath, mDownloadList.lastDlDate);
                // The folder keeps its list-date name inside DLDirPath, so each list ends up in a
                // folder of its own.
                string dlDestDir = System.IO.Path.Combine(AppUtil.Config.DLDirPath, mDownloadList.lastDlDate);

                //ディレクトリ内にファイルが存在するかしないか
                if (AppUtil.Common.isExistFilesUnderDirectory(srcDir) == false)
                {
                    //ダウンロード対象ファイルがない扱いとし、テンポラリフォルダを削除する。
                    AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "ダウンロードテンポラリフォルダへファイルが存在しないためフォルダ削除。");
                    AppUtil.Common.DeleteDirectory(srcDir);
                }
                else if (await AppUtil.Common.MoveDownloadFilesToDirectory(srcDir, dlDestDir, new MoveDirectryProgressInfo(progress, startRate: 0.7f, maxRate: 0.3f)) == false)
                {
                    // A failed move is ERROR; the config date and versions are left unchanged.
                    ret.result = BgProcItem.STATUS.ERROR;
                    ret.errorMessage = string.Format(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_FATAL_ERROR), "ダウンロードエラー", "ダウンロードフォルダへのファイル移動に失敗しました。");
                    break;
                }

                //LastDlDateを更新した後に、次のダウンロードリストの処理を実施(まだダウンロード出来ていないファイルのみダウンロード対象とする)
                AppUtil.Config.LastDLDate = mDownloadList.lastDlDate;
                // The config is advanced only after the move succeeded or the temp folder turned
                // out to be empty, so the next list request starts from this list's date.
                AppUtil.Config.ModuleVersion = mDownloadList.moduleVersion;
                AppUtil.Config.KanjiVersion = mDownloadList.kanjiVersion;

                //処理リストのファイルを削除
                AppUtil.Common.DeleteFile(System.IO.Path.Combine(AppUtil.Config.DocDirPath, FILENAME_DOWNLOAD_LIST));

                //ダウンロード2回目はダウンロードリスト作成処理実施
                createNewDlList = true;
                // Any later pass requests a new list using the config values updated just above.
                dlCount++;
            }

            // SUCCESS requires every pass to have finished. It then waits one second and sends the
            // (0, -1) progress report.
            if (ret.result == BgProcItem.STATUS.NONE)
            {
                await Task.Delay(1000);
                progress.Report(new AppUtil.ProgressInfo(0, -1));

                ret.result = BgProcItem.STATUS.SUCCESS;

                AppLog.WritelLog(AppLog.LOG_LEVEL.INFO, "ダウンロード処理成功");
            }

            AppLog.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("End. ret.result=[{0}], ret.errorMessage=[{1}]", ret.result, ret.errorMessage));

            return ret;
        }

        /// <summary>
        /// 指定名をフォルダに結合したパスがフォルダ配下に収まるか判定する
        /// </summary>
        /// <param name="baseDir">フォルダ</param>
        /// <param name="name">ファイル名またはフォルダ名</param>
        /// <returns></returns>
        private static bool IsInsideDirectory(string baseDir, string name)
        {
            // Null or empty names are rejected, so a missing name from the server never resolves
            // to the base folder itself.
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // The base is made absolute, with an empty base meaning the current directory, and
            // ends up with exactly one trailing separator. That way "C:\dl" does not treat
            // "C:\dl2\x" as being inside it.
            string basePath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            // Combining and then calling GetFullPath resolves ".." parts, and a rooted name
            // replaces the base entirely. With base "C:\tmp", "..\x" gives "C:\x" and "D:\x" stays
            // "D:\x", and both fail the prefix test.
            string targetPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, name));
            // The prefix test ignores case, so "C:\TMP\a" counts as inside "C:\tmp\".
            return targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
