/*
 * Entry point of the background process. It reads the install root from a fixed config file,
 * builds the shared modules in AppUtil, then passes through gates for free disk space, single
 * instance, network and online authentication before starting the message loop with a MainForm for
 * the requested type. The numeric first argument selects the request type, and for event-driven
 * runs (type 0) a failed gate exits without any dialog. Configuration and XML read failures are
 * handled by running repair batch files and restarting once, with a retry flag file stopping a
 * second restart; the flag is removed after a normal run.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Diagnostics;

namespace MiraiSeedBackGround
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            //作成したフラグファイルを削除するためのパス
            string flgPath = File.ReadLines(@"C:\ProgramData\DrillPark\drillpark.config").First() + @"background\retryFlg";
            // The first line of the config file is a root path that may contain forward slashes;
            // converting them gives a Windows path, the same conversion used for the batch paths
            // below.
            flgPath = flgPath.Replace("/", @"\");

            

            // Any exception in the whole sequence, including int.Parse failing on a non-numeric
            // first argument, lands in one of the catch blocks below, the most specific first.
            try
            {
                // 多重起動チェック
                using (Mutex mutex = new Mutex(false, Application.ProductName))
                {
                    // An argument such as "2" gives REQUEST_SERVER_SYNC_FROM_USER; only the first
                    // argument is read and any others are ignored.
                    int requestType = 0;
                    if (args.Length != 0)
                    {
                        //引数がないときは0
                        requestType = int.Parse(args[0]);
                    }


                    //アプリケーション初期化処理
                    InitApp();

                    //ディスク空き容量判定
                    DriveInfo di = new DriveInfo(AppUtil.Config.DocDirPath.Substring(0, 1));
                    // The drive is the first character of DocDirPath, so "D" for a path on D:.
                    // This check runs before the mutex test, so a duplicate instance on a full
                    // disk also stops here, and a drive that is not ready skips the check.
                    if (di.IsReady && di.TotalFreeSpace < 104857600)
                    {
                        // Event-driven runs exit silently, as at the network check below.
                        if (requestType != AppUtil.REQUEST_SERVER_SYNC_FROM_EVENT)
                        {
                            // The current free byte count is appended to the message text.
                            MessageBox.Show(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_DISCSPACE_SHORTAGE)
                                + di.TotalFreeSpace.ToString(),
                                AppUtil.Message.GetMessage(AppMessage.MSG_KEY_ERROR_TITLE),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error
                                );
                        }
                        return;
                    }

                    // A zero timeout makes this a non-blocking test: true for the first instance
                    // holding the mutex named after the product, false at once for any other.
                    if (mutex.WaitOne(0, false))
                    {
                        // プログラム開始ログの書き込み
                        AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG,
                            string.Format("Start. reqType=[{0}]", requestType));

                        // SetCompatibleTextRenderingDefault must be called before any window is
                        // created in the process, so this comes before the MainForm constructions
                        // below.
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);

                        //ネットワーク接続チェック
                        if (!NetworkInterface.GetIsNetworkAvailable())
                        {
                            if (requestType != AppUtil.REQUEST_SERVER_SYNC_FROM_EVENT)
                            {
                                MessageBox.Show(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_NETWORK_ERROR),
                                    AppUtil.Message.GetMessage(AppMessage.MSG_KEY_ERROR_TITLE),
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                            }
                            return;
                        }

                        //オンライン認証実施チェック
                        if (!AppUtil.Common.CompleteOnlineAuth())
                        {
                            // Unlike the disk and network gates, which write no log entry, this
                            // one is logged even for event-driven runs.
                            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.WARN, "オンライ認証未実施端末のためBG処理は実施しません。");
                            if (requestType != AppUtil.REQUEST_SERVER_SYNC_FROM_EVENT)
                            {
                                //メッセージボックス表示(ユーザー起因の次のがどの場合)
                                MessageBox.Show(AppUtil.Message.GetMessage(AppMessage.MSG_KEY_ONLINE_AUTH_NOT_COMP),
                                    AppUtil.Message.GetMessage(AppMessage.MSG_KEY_ERROR_TITLE),
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                            }
                            return;
                        }

                        //ロジック実行
                        new MainForm(requestType);
                        Application.Run();
                    }
                    else
                    {
                        // 多重起動終了ログの書き込み
                        AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.WARN,
                            string.Format("BG処理実施中のため多重起動はできません。[処理種別:{0}]", requestType));

                        // For user-triggered requests the duplicate instance builds its own
                        // MainForm of type REQUEST_MULTIPLE_START to show a balloon, and stores it
                        // in AppUtil.AppForm so OnQuit can reach it.
                        if (requestType != AppUtil.REQUEST_SERVER_SYNC_FROM_EVENT)
                        {
                            //監視IからBG起動の際に多重起動だった場合、憑依してメッセージバルーンを表示する。

                            // メインフォーム作成
                            AppUtil.AppForm = new MainForm(AppUtil.REQUEST_MULTIPLE_START);
                            AppUtil.AppForm.ShowBalloonMessage(
                                AppUtil.Message.GetMessage(AppMessage.MSG_KEY_MULTIPLE_START));
                        }
                        return;
                    }

                }

                // Reached only after Application.Run returns in the first-instance path, because
                // every other path returns earlier; removing the flag here re-arms the
                // single-restart repair for the next failure.
                if (File.Exists(flgPath))
                {
                    File.Delete(flgPath);
                }
                
            }
            catch (ConfigurationErrorsException exc)
            {
                // Pulls a local path ending in user.config out of the exception text so the
                // per-user settings file that failed to load can be deleted.
                Regex regex = new Regex(@"[a-zA-Z]:\\.+user.config");
                Match match = regex.Match(exc.ToString());
                if (match.Success && File.Exists(match.Value))
                {
                    File.Delete(match.Value);
                    MessageBox.Show("BG処理が設定ファイルの読み込みに失敗しました。\n" +
                                    "同期処理を再実行してください。\nこのメッセージが繰り返し表示される場合、\n" +
                                    "ディスク容量の不足が原因である可能性があります。\n" +
                                    "ディスク容量を十分に確保したうえで再インストールを行ってください。",
                        exc.Message,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                else if (AppUtil.Log != null)
                {
                    //! ログ書き込み
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, exc.ToString());
                }
                else
                {
                    // Reached when the failure came before InitApp built the log, so the
                    // background config repair batch is run and awaited before deciding whether to
                    // restart.
                    string batPath = File.ReadLines(@"C:\ProgramData\DrillPark\drillpark.config").First() + @"background\tool\backGroundConfigRepair\recover_background_config.bat";
                    batPath = batPath.Replace("/", @"\");

                    // bat起動
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = batPath,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    }).WaitForExit();

                    // The flag file limits recovery to one restart: the first failure creates it
                    // and restarts, and if the restarted run fails the same way the flag is found,
                    // deleted and the process exits instead of looping.
                    if (!File.Exists(flgPath))
                    {
                        File.Create(flgPath).Close();
                        Application.Restart();
                    }
                    else
                    {
                        File.Delete(flgPath);
                        Application.Exit();
                    }
                }
            }
            catch (System.Xml.XmlException exc)
            {
                // Here the repair runs only when the log exists, that is when the XML error came
                // after the log module was built, and it uses the user config repair batch rather
                // than the background one.
                if (AppUtil.Log != null)
                {
                    Console.WriteLine("A");
                    string batPath = File.ReadLines(@"C:\ProgramData\DrillPark\drillpark.config").First() + @"background\tool\userConfigRepair\userConfigRepair.bat";
                    batPath = batPath.Replace("/", @"\");

                    // bat起動
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = batPath,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    }).WaitForExit();
                    // Same single-restart guard through the retry flag as in the configuration
                    // branch.
                    if (!File.Exists(flgPath))
                    {
                        File.Create(flgPath).Close();
                        Application.Restart();
                    }
                    else
                    {
                        File.Delete(flgPath);
                        Application.Exit();
                        
                    }
                    
                }
                else
                {
                    // Without a log the exception text is shown directly to the user.
                    MessageBox.Show(exc.ToString());
                }
            }
            catch (Exception exc)
            {
                if (AppUtil.Log != null)
                {
                    //! ログ書き込み
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, exc.ToString());
                }
                else
                {
                    MessageBox.Show(exc.ToString());
                }
            }

        }
        #region Private Method

        /// <summary>
        /// Order matters: Config is loaded first because Log and Message take their paths and level
        /// from it, and Message must exist before Main's disk and network checks read texts from
        /// it.
        /// </summary>
        private static void InitApp()
        {
            //!設定情報モジュール作成
            AppUtil.Config = new AppConfig();
            AppUtil.Config.getAllAppConfig();

            //!ログモジュール作成
            AppUtil.Log = new AppLog(
                AppUtil.Config.LogFilePath,
                AppUtil.Config.LogFileName,
                AppUtil.Config.LogFileExt,
                (AppLog.LOG_LEVEL)AppUtil.Config.LogLevel
            );

            //!共通処理モジュール作成
            AppUtil.Common = new AppCommon();

            //!メッセージモジュール作成
            AppUtil.Message = new AppMessage(AppUtil.Config.InstallDirPath);

            //!ロジックモジュール作成
            AppUtil.Logic = new AppLogic();

            //ユーザー設定を保持していなかったら、初期設定流し込み
            AppUtil.Config.SetInitUserSetting();

            //!ロックファイル削除
            AppUtil.Common.DeleteLockFileAll();
            AppUtil.Common.BootLog();

            // The exit handler is attached last, so whenever it fires Common already exists and
            // QuitLog can be called.
            Application.ApplicationExit += new EventHandler(OnQuit);
        }
        #endregion

        /// <summary>
        /// アプリケーション終了イベント
        /// </summary>
        private static void OnQuit(object sender, EventArgs e)
        {
            // The form hook runs only if a MainForm has been stored in AppUtil.AppForm, while
            // QuitLog is written in every case.
            if (AppUtil.AppForm != null)
            {
                AppUtil.AppForm.OnQuit();
            }
            AppUtil.Common.QuitLog();
        }

    }
}
