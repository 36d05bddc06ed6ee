using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;

namespace MiraiSeedBackGround.Tests
{
    /// <summary>
    /// ビルドされたプログラムを作業フォルダへ配置し、学習アプリと同じく要求種別を渡してプロセスとして起動する。
    /// Web API サーバの置き換え(WebApiServer.exe)も別プロセスで起動する。
    /// </summary>
    public class ProgramRun : IDisposable
    {
        public const string SCHOOL_CODE = "S0001";
        public const string RANDOM_STRING = "R0001";
        public const string HASH = "H0001";

        /// <summary>
        /// A GUID in the folder name keeps concurrent or leftover runs apart, and Dispose deletes
        /// this whole tree.
        /// </summary>
        public readonly string Work = Path.Combine(Path.GetTempPath(), "msbg_run_" + Guid.NewGuid().ToString("N"));
        public readonly string Install;
        public readonly string ServerData;
        /// <summary>
        /// The port is chosen once per instance, so a server restarted with StopServer and
        /// StartServer listens where the program's ServerURL already points.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly Dictionary<string, string> Settings;

        private readonly List<Process> mProcesses = new List<Process>();
        private Process mServer;

        public ProgramRun()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Install = Path.Combine(Work, "install", "background");
            ServerData = Path.Combine(Work, "server");
            Directory.CreateDirectory(Install);
            Directory.CreateDirectory(ServerData);
            // Only these four files are copied from the test output folder, so the program under
            // test runs from Install with its own editable config.
            foreach (string file in new[] { "MiraiSeedBackGround.exe", "MiraiSeedBackGround.exe.config", "System.Management.dll", "MessageResources.resx" })
            {
                File.Copy(Path.Combine(bin, file), Path.Combine(Install, file));
            }

            // Program.Main が読む起動ファイル(Mono では作業フォルダにある Windows のパス名のファイル)
            File.WriteAllText(Path.Combine(Work, @"C:\ProgramData\DrillPark\drillpark.config"), Path.Combine(Work, "install") + "/\n");

            Settings = new Dictionary<string, string>
            {
                { "DocDirPath", Dir("doc") },
                { "InstallDirPath", Install + "/" },
                { "LogFilePath", Dir("log") },
                { "LogLevel", "0" },
                { "ULDirPath", Dir("ul") },
                { "ULTempDirPath", Dir("ultemp") },
                { "DLDirPath", Dir("dl") },
                { "DLTempDirPath", Dir("dltemp") },
                { "ServerURL", string.Format("http://127.0.0.1:{0}/", Port) },
                { "ConnectTimeOut", "5000" },
                { "GetFileTimeOut", "5000" },
                { "MaxRetryCount", "1" },
                { "MaxRetryCountFileDownload", "1" },
                { "FileDownloadStartIntervalSecond", "0" },
                { "SchoolCode", SCHOOL_CODE },
                { "LoginURLRandomString", RANDOM_STRING },
                { "HashString", HASH },
            };
        }

        public string Dir(string name)
        {
            // The trailing slash is kept because the program's path settings are given in that
            // form.
            return Path.Combine(Work, name) + "/";
        }

        public string Log
        {
            get
            {
                string path = Path.Combine(Work, "log", "MiraiSeedBackGround.log");
                // A missing log reads as an empty string, so tests can poll or assert before the
                // program has written anything.
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
        }

        /// <summary>
        /// ユーザー設定(user.config)の内容
        /// </summary>
        public string UserConfig
        {
            get { return string.Concat(Directory.GetFiles(Path.Combine(Work, "userdata"), "user.config", SearchOption.AllDirectories).Select(File.ReadAllText)); }
        }

        /// <summary>
        /// 作業フォルダにファイルを書く(サーバのデータは server/、アップロード対象は ul/data/)
        /// </summary>
        public void WriteFile(string relativePath, string text)
        {
            string path = Path.Combine(Work, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public void StartServer(int clockOffsetMinutes = 0)
        {
            // The server is started through StartMono, so it is recorded too, and Dispose kills it
            // along with the program.
            mServer = StartMono(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebApiServer.exe"),
                string.Format("--port {0} --data \"{1}\" --school-code {2} --random-string {3} --hash {4} --clock-offset-minutes {5}",
                    Port, ServerData, SCHOOL_CODE, RANDOM_STRING, HASH, clockOffsetMinutes));
            // Readiness is probed by connecting up to 100 times at 100 ms intervals, about ten
            // seconds in all, before timing out.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("server did not start");
        }

        public void StopServer()
        {
            Kill(mServer);
        }

        /// <summary>
        /// 設定を書き込み、要求種別を渡してプログラムを起動する
        /// </summary>
        public Process Start(string requestType)
        {
            WriteConfig();
            return StartMono(Path.Combine(Install, "MiraiSeedBackGround.exe"), requestType);
        }

        public void WriteConfig()
        {
            string path = Path.Combine(Install, "MiraiSeedBackGround.exe.config");
            XDocument config = XDocument.Load(path);
            // Only settings whose name is a key in Settings are overwritten; any other setting in
            // the config keeps its value.
            foreach (XElement setting in config.Descendants("setting"))
            {
                string value;
                if (Settings.TryGetValue((string)setting.Attribute("name"), out value))
                {
                    setting.Element("value").Value = value;
                }
            }
            config.Save(path);
        }

        /// <summary>
        /// プロセスが自分で終了するまで待つ
        /// </summary>
        public void WaitForExit(Process process, int seconds = 60)
        {
            // The timeout message carries the current log so a hung run shows what it last did.
            if (!process.WaitForExit(seconds * 1000))
            {
                throw new TimeoutException("program did not exit:\n" + Log);
            }
        }

        /// <summary>
        /// 条件が満たされるまで待つ(ダイアログで止まったプロセスの結果を読むため)
        /// </summary>
        public void WaitUntil(Func<bool> condition, int seconds = 60)
        {
            DateTime limit = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > limit)
                {
                    throw new TimeoutException("condition not met:\n" + Log);
                }
                Thread.Sleep(200);
            }
        }

        public void Kill(Process process)
        {
            // This does nothing for a null or already exited process, so StopServer and Dispose
            // can call it repeatedly.
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit(10000);
            }
        }

        private Process StartMono(string exe, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", exe, arguments))
            {
                WorkingDirectory = Work,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Setting XDG_DATA_HOME per process sends each launched program's user settings into
            // the work folder.
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Work, "userdata");
            Process process = Process.Start(info);
            // Output is redirected and read asynchronously with empty handlers only to keep the
            // pipes drained, so a child writing to stdout or stderr does not stall on a full
            // buffer.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            mProcesses.Add(process);
            return process;
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the OS pick a free port. The listener is stopped at once so
            // the server can bind that port later.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            foreach (Process process in mProcesses)
            {
                Kill(process);
            }
            Directory.Delete(Work, true);
        }
    }
}
