using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Threading;
using MiraiSeedBackGround;
using Xunit;

namespace MiraiSeedBackGround.Tests
{
    /// <summary>
    /// 学習アプリと同じく要求種別を渡してプログラムを起動し、Web API サーバの置き換えに対する各処理の結果を確かめる。
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Builds a path under the doc folder, which is where ProgramRun's DocDirPath setting
        /// points and where the program keeps its saved processing lists.
        /// </summary>
        private static string DocFile(ProgramRun run, string name)
        {
            return Path.Combine(run.Work, "doc", name);
        }

        [Fact]
        public void FirstDownload_UserTablesEndUpInFirstAndProgramExits()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // Files placed under server/userdata are what the server hands out for request
                // type "1". The test expects them copied byte for byte into dl/first, with the
                // dltemp/first staging folder gone once the run succeeds.
                run.WriteFile("server/userdata/t_user.csv", "id,name\n1,Taro\n");
                run.WriteFile("server/userdata/t_score.csv", "id,score\n1,80\n");
                run.StartServer();

                run.WaitForExit(run.Start("1"));

                Assert.Contains("BG処理成功", run.Log);
                Assert.Equal("id,name\n1,Taro\n", File.ReadAllText(Path.Combine(run.Work, "dl", "first", "t_user.csv")));
                Assert.True(File.Exists(Path.Combine(run.Work, "dl", "first", "t_score.csv")));
                Assert.False(Directory.Exists(Path.Combine(run.Work, "dltemp", "first")));
            }
        }

        [Fact]
        public void Sync_UploadsStudyDataDownloadsListAndNextSyncAsksFromStoredDate()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // The two PNGs sit in learning and drill subfolders. They are expected on the
                // server under images, while the ul/uploaded copy holds only the CSV and the
                // generated filenamelist.csv.
                run.WriteFile("ul/data/t_study.csv", "a,b\n");
                run.WriteFile("ul/data/learning/k1.png", "y");
                run.WriteFile("ul/data/drill/k2.png", "t");
                run.WriteFile("server/tables/m_kanji.csv", "kanji\n山\n");
                run.WriteFile("server/modules/m001/index.html", "<html/>");
                // modules.csv lists m002, which has no files on the server. The test expects
                // ModuleList.csv to repeat both lines while no m002 folder is created.
                run.WriteFile("server/modules.csv", "m001,0\nm002,2\n");
                run.WriteFile("server/versions.csv", "kanjiVersion,3\nmoduleVersion,7\n");
                run.StartServer();

                run.WaitForExit(run.Start("2"));

                Assert.Contains("BG処理成功", run.Log);
                string received = Path.Combine(run.ServerData, "received");
                Assert.Single(Directory.GetFiles(Path.Combine(received, "data"), "StudyHistory*.zip"));
                Assert.Equal(new[] { "t_kanji_", "y_kanji_" },
                    Directory.GetFiles(Path.Combine(received, "images")).Select(f => Path.GetFileName(f).Substring(0, 8)).OrderBy(n => n));
                string uploaded = Directory.GetDirectories(Path.Combine(run.Work, "ul", "uploaded")).Single();
                Assert.Equal(new[] { "filenamelist.csv", "t_study.csv" }, Directory.GetFiles(uploaded).Select(Path.GetFileName).OrderBy(n => n));

                // The dl folder must hold exactly one folder. Its name is the list date, which
                // must also be stored as LastDLDate in user.config.
                string listDir = Directory.GetDirectories(Path.Combine(run.Work, "dl")).Single();
                string listDate = Path.GetFileName(listDir);
                Assert.Equal("kanji\n山\n", File.ReadAllText(Path.Combine(listDir, "m_kanji.csv")));
                Assert.True(File.Exists(Path.Combine(listDir, "m001", "index.html")));
                Assert.False(Directory.Exists(Path.Combine(listDir, "m002")));
                Assert.Equal(new[] { "m001,0", "m002,2" }, File.ReadAllLines(Path.Combine(listDir, "ModuleList.csv")));
                Assert.Matches("<setting name=\"LastDLDate\" serializeAs=\"String\">\\s*<value>" + listDate + "</value>", run.UserConfig);
                Assert.Matches("<setting name=\"ModuleVersion\" serializeAs=\"String\">\\s*<value>7</value>", run.UserConfig);
                Assert.Matches("<setting name=\"KanjiVersion\" serializeAs=\"String\">\\s*<value>3</value>", run.UserConfig);

                // イベント起動の同期は保存された日時から一覧を要求する
                run.WaitForExit(run.Start("0"));
                // The second start uses type "0" and reuses the user.config written by the first
                // run. It must send the stored date and the stored versions (7 and 3) in its
                // logged request. Because the log accumulates across both runs, two success lines
                // are expected.
                Assert.Contains("lasttimeDownload=" + listDate + "&tabDrillVersion=7&tabKanjiVersion=3", run.Log);
                Assert.Equal(2, Regex.Matches(run.Log, "BG処理成功").Count);
            }
        }

        [Fact]
        public void Refusal_TerminalWithoutOnlineAuth_DialogForUserSilentForEvent()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // An empty HashString makes the program treat the terminal as not
                // online-authenticated. No server is started, because the refusal happens before
                // any request is made.
                run.Settings["HashString"] = "";

                // イベント起動はメッセージなしで終了する
                run.WaitForExit(run.Start("0"));
                Assert.Contains("オンライ認証未実施端末のためBG処理は実施しません。", run.Log);

                // ユーザー起動は ONLINE_AUTH_NOT_COMP のダイアログで止まる
                Process user = run.Start("2");
                // The log is shared by both starts, so the second refusal is detected by the
                // message count reaching 2. The process is then expected to still be alive,
                // blocked on its dialog, until Dispose kills it.
                run.WaitUntil(() => Regex.Matches(run.Log, "オンライ認証未実施端末").Count == 2);
                Assert.False(user.WaitForExit(2000));
                Assert.DoesNotContain("BG処理開始", run.Log);
            }
        }

        [Fact]
        public void Failure_ServerGone_RetriesThenSavesStateAndNextStartResumes()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // No server is started, so every request fails. With MaxRetryCount set to 1, the
                // log should show the system-time failure twice, once for the first attempt and
                // once for the retry.
                run.WriteFile("server/userdata/t_user.csv", "id\n1\n");

                Process first = run.Start("1");
                // The program keeps running after giving up, so the test waits for the saved
                // download list to appear. The sleep then gives the log time to receive the final
                // lines before they are read.
                run.WaitUntil(() => File.Exists(DocFile(run, "BgDownloadList.dat")));
                Thread.Sleep(500);
                Assert.Equal(2, Regex.Matches(run.Log, "システム日時取得要求失敗。").Count);
                Assert.Contains("処理失敗。リトライ最大回数まで実施済[SYSTEM_TIME]", run.Log);
                Assert.True(File.Exists(DocFile(run, "BgProcCtrlList.dat")));
                Assert.False(first.HasExited);
                run.Kill(first);

                // 次の起動(同期要求)は保存された初回ダウンロードの処理リストを再開する
                run.StartServer();
                run.WaitForExit(run.Start("2"));
                // With a server now running, a type "2" start must not begin a sync. It must
                // finish the saved first-download list instead and delete the saved control list.
                Assert.DoesNotContain("BG処理:同期", run.Log);
                Assert.True(File.Exists(Path.Combine(run.Work, "dl", "first", "t_user.csv")));
                Assert.False(File.Exists(DocFile(run, "BgProcCtrlList.dat")));
            }
        }

        [Fact]
        public void Failure_ModuleMissing_SavedListResumesWithSavedTokenAfterServerRestart()
        {
            using (ProgramRun run = new ProgramRun())
            {
                run.WriteFile("server/tables/m_kanji.csv", "kanji\n山\n");
                run.WriteFile("server/modules/mA/index.html", "A");
                // mC is listed but has no files on the server, so its download fails after the
                // retry. This leaves the list date folder in dltemp and the saved lists in doc.
                run.WriteFile("server/modules.csv", "mA,0\nmC,3\n");
                run.StartServer();

                Process first = run.Start("2");
                run.WaitUntil(() => File.Exists(DocFile(run, "BgDownloadList.dat")));
                Thread.Sleep(500);
                Assert.Contains("処理失敗。リトライ最大回数まで実施済[DOWNLOAD]", run.Log);
                Assert.False(first.HasExited);
                run.Kill(first);
                string listDate = Path.GetFileName(Directory.GetDirectories(Path.Combine(run.Work, "dltemp")).Single());

                // サーバを再起動してもトークンは有効で、保存された一覧の残りを認証し直さずに取得する
                run.StopServer();
                run.WriteFile("server/modules/mC/index.html", "C");
                run.StartServer();
                // Remembering the log length lets the assertions look only at what the resumed run
                // writes.
                int resumed = run.Log.Length;
                run.WaitForExit(run.Start("0"));

                string log = run.Log.Substring(resumed);
                int request = log.IndexOf("データダウンロード要求。[mC]");
                Assert.True(request >= 0, log);
                // No authentication success may appear before the mC request, showing the resumed
                // run uses the saved token rather than authenticating again across the server
                // restart.
                Assert.DoesNotContain("認証要求成功。", log.Substring(0, request));
                Assert.Contains("BG処理成功", log);
                string listDir = Path.Combine(run.Work, "dl", listDate);
                Assert.True(File.Exists(Path.Combine(listDir, "m_kanji.csv")));
                Assert.Equal("A", File.ReadAllText(Path.Combine(listDir, "mA", "index.html")));
                Assert.Equal("C", File.ReadAllText(Path.Combine(listDir, "mC", "index.html")));
                Assert.False(File.Exists(DocFile(run, "BgProcCtrlList.dat")));
                Assert.False(File.Exists(DocFile(run, "BgDownloadList.dat")));
            }
        }

        [Fact]
        public void Error_ClockDifferenceOrWrongSchoolCode_ShowsErrorAndDeletesSavedState()
        {
            // The same check runs twice: once with the server clock 150 minutes off, and once with
            // a school code the server rejects.
            foreach (bool clock in new[] { true, false })
            {
                using (ProgramRun run = new ProgramRun())
                {
                    // A SYNC control list with SYSTEM_TIME already in RETRY with a count of 1,
                    // followed by AUTH and END, is serialized with BinaryFormatter in the form the
                    // program reads back from BgProcCtrlList.dat.
                    BgProcCtrl saved = new BgProcCtrl();
                    saved.type = BgProcCtrl.TYPE.SYNC;
                    saved.procList.Add(new BgProcItem(BgProcItem.TYPE.SYSTEM_TIME, BgProcItem.STATUS.RETRY, 1));
                    saved.procList.Add(new BgProcItem(BgProcItem.TYPE.AUTH, BgProcItem.STATUS.NONE, 0));
                    saved.procList.Add(new BgProcItem(BgProcItem.TYPE.END, BgProcItem.STATUS.NONE, 0));
                    Directory.CreateDirectory(Path.Combine(run.Work, "doc"));
                    using (FileStream stream = File.Create(DocFile(run, "BgProcCtrlList.dat")))
                    {
                        new BinaryFormatter().Serialize(stream, saved);
                    }

                    // The server always receives SCHOOL_CODE. In the second pass only the
                    // program's setting changes to S9999, and Start writes it to the config just
                    // before launch.
                    run.StartServer(clock ? 150 : 0);
                    if (!clock)
                    {
                        run.Settings["SchoolCode"] = "S9999";
                    }
                    Process process = run.Start("2");
                    // A non-retryable error must delete the saved list. The process is still
                    // expected to be running a second later, held by its error dialog.
                    run.WaitUntil(() => !File.Exists(DocFile(run, "BgProcCtrlList.dat")));
                    Assert.Contains(clock ? "サーバと端末のシステム日時差異が許容範囲外" : "学校コード不正", run.Log);
                    Assert.Contains("処理失敗。リトライ不可のエラー", run.Log);
                    Assert.False(process.WaitForExit(1000));
                }
            }
        }

        [Fact]
        public void DuplicateStart_LogsAndRunsNoStep()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // Start is not used here, so the config is written directly. Program.Main then
                // runs inside this test process rather than as a mono child.
                run.WriteConfig();
                string exe = Path.Combine(run.Install, "MiraiSeedBackGround.exe");
                // The mutex name comes from the program assembly's product attribute, so the
                // holder thread takes the same named mutex the program checks for a running
                // instance.
                string mutexName = typeof(AppUtil).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
                string currentDirectory = Environment.CurrentDirectory;
                string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

                using (ManualResetEvent held = new ManualResetEvent(false))
                using (ManualResetEvent release = new ManualResetEvent(false))
                {
                    // 別スレッドが BG処理中として Mutex を持つ
                    Thread holder = new Thread(() =>
                    {
                        // The mutex is created already owned by the holder thread and kept until
                        // release is signalled. Main, running on a different thread, therefore
                        // finds it taken.
                        using (Mutex mutex = new Mutex(true, mutexName))
                        {
                            held.Set();
                            release.WaitOne();
                            mutex.ReleaseMutex();
                        }
                    });
                    holder.Start();
                    held.WaitOne();

                    // 設定ファイルを exe のものにするため、別の AppDomain で Program.Main を実行する
                    AppDomain domain = AppDomain.CreateDomain("MiraiSeedBackGround", null,
                        new AppDomainSetup { ApplicationBase = run.Install, ConfigurationFile = exe + ".config" });
                    // Running Main on a background thread means a Main that never returns cannot
                    // keep the test process alive after the 30-second Join gives up.
                    Thread main = new Thread(() => domain.ExecuteAssembly(exe, new[] { "0" })) { IsBackground = true };
                    bool returned;
                    try
                    {
                        // The current directory and XDG_DATA_HOME belong to the whole process, so
                        // they are pointed at the work folder only for this run and restored in
                        // finally. Release is also signalled there so the holder thread can end
                        // even if Join timed out.
                        Environment.CurrentDirectory = run.Work;
                        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(run.Work, "userdata"));
                        main.Start();
                        returned = main.Join(30000);
                    }
                    finally
                    {
                        Environment.CurrentDirectory = currentDirectory;
                        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                        release.Set();
                        holder.Join();
                    }
                    Assert.True(returned, "Program.Main did not return:\n" + run.Log);
                    AppDomain.Unload(domain);
                }

                Assert.Contains("BG処理実施中のため多重起動はできません。[処理種別:0]", run.Log);
                Assert.DoesNotContain("BG処理開始", run.Log);
            }
        }
    }
}
