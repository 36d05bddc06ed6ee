// MiraiSeedBackGround の Web API サーバの置き換え(スタブ)。
// WebApiCtrl.cs が呼ぶ URL(ServerURL + "class/method")・クエリ・マルチパート項目・JSON の形だけを、
// 127.0.0.1 の HttpListener で受けて、自分のデータフォルダと要求から答えを作る。
// サインインは起動時に登録した端末(学校コード・ログインURLランダム文字列・ハッシュ値)だけを通す。
//
// 起動: WebApiServer.exe --port <port> --data <folder> --school-code <code> --random-string <string> --hash <hash>
//                        [--clock-offset-minutes <minutes>]
// データフォルダ:
//   userdata/<table>.csv     初回ダウンロードのユーザーデータ(dataCount は行数)
//   tables/<table>.csv       同期ダウンロードのテーブル(lasttimeDownload より後に更新されたもの)
//   modules/<moduleId>/...   モジュールの中身
//   modules.csv              1行に「moduleId,状態(0:登録 1:更新 2:削除 3:順序変更)」
//   versions.csv             「kanjiVersion,値」「moduleVersion,値」
//   received/data, received/images   受け取ったアップロードファイル(サーバが作る)
//   tokens.txt               発行中のトークン(1行に1つ。起動時に読み、openApi・closeApi で書き直す。
//                            本物のサーバのように、再起動してもトークンは closeApi まで有効)
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace WebApiServer
{
    class Program
    {
        static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i].TrimStart('-')] = args[i + 1];
            }

            foreach (string required in new[] { "port", "data", "school-code", "random-string", "hash" })
            {
                if (!options.ContainsKey(required))
                {
                    Console.Error.WriteLine("usage: WebApiServer.exe --port <port> --data <folder> --school-code <code> --random-string <string> --hash <hash> [--clock-offset-minutes <minutes>]");
                    return 2;
                }
            }

            string offset;
            Server server = new Server(options["data"], options["school-code"], options["random-string"], options["hash"],
                options.TryGetValue("clock-offset-minutes", out offset) ? int.Parse(offset) : 0);
            server.Run(int.Parse(options["port"]));
            return 0;
        }
    }

    class Server
    {
        private const string TOKEN_ERROR_CODE = "9";

        private readonly string mDataDir;
        private readonly string mSchoolCode;
        private readonly string mRandomString;
        private readonly string mHash;
        private readonly int mClockOffsetMinutes;
        private readonly HashSet<string> mTokens = new HashSet<string>();
        private readonly JavaScriptSerializer mJson = new JavaScriptSerializer();

        public Server(string dataDir, string schoolCode, string randomString, string hash, int clockOffsetMinutes)
        {
            mDataDir = Path.GetFullPath(dataDir);
            mSchoolCode = schoolCode;
            mRandomString = randomString;
            mHash = hash;
            mClockOffsetMinutes = clockOffsetMinutes;
            if (File.Exists(TokensPath()))
            {
                mTokens.UnionWith(File.ReadAllLines(TokensPath()).Where(line => line != ""));
            }
        }

        private string TokensPath()
        {
            return Path.Combine(mDataDir, "tokens.txt");
        }

        public void Run(int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:{0}, data {1}", port, mDataDir);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status;
                try
                {
                    status = Handle(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    status = Send(context, 500, new Dictionary<string, object> { { "errorCode", "" } });
                }
                Console.WriteLine("{0:HH:mm:ss} {1} {2} -> {3}", DateTime.Now, context.Request.HttpMethod, context.Request.Url.PathAndQuery, status);
            }
        }

        private DateTime Now()
        {
            return DateTime.Now.AddMinutes(mClockOffsetMinutes);
        }

        /// <summary>
        /// URL の最後の2つ("class/method")で振り分ける
        /// </summary>
        private int Handle(HttpListenerContext context)
        {
            string[] segments = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            string route = segments.Length < 2 ? "" : segments[segments.Length - 2] + "/" + segments[segments.Length - 1];
            var query = context.Request.QueryString;

            if (route == "webApiCommon/getSysDatetime")
            {
                return Send(context, 200, new Dictionary<string, object> { { "systemDateTime", Now().ToString("yyyyMMddHHmmssfff") } });
            }
            if (route == "authentication/openApi")
            {
                return OpenApi(context, query["schoolCode"], query["forLoginUrlRandomString"], query["hashString"], query["macAddress"]);
            }

            Dictionary<string, string> form = null;
            Dictionary<string, byte[]> files = null;
            string token = query["token"];
            if (context.Request.HttpMethod == "POST")
            {
                ReadMultipart(context.Request, out form, out files);
                form.TryGetValue("token", out token);
            }

            lock (mTokens)
            {
                if (token == null || !mTokens.Contains(token))
                {
                    return Send(context, 401, new Dictionary<string, object> { { "errorCode", TOKEN_ERROR_CODE } });
                }
                if (route == "authentication/closeApi")
                {
                    mTokens.Remove(token);
                    File.WriteAllLines(TokensPath(), mTokens);
                    return Send(context, 200, new Dictionary<string, object>());
                }
            }

            switch (route)
            {
                case "communication/check":
                    return Send(context, 200, new Dictionary<string, object> { { "errorCode", "0" } });
                case "tabletUpload/putDataFile":
                    return Receive(context, "data", files);
                case "tabletUpload/putImageFile":
                    return Receive(context, "images", files);
                case "tabletDownload/getUserInfoDataList":
                    return UserInfoDataList(context);
                case "tabletDownload/getUserInfoDataFile":
                    return SendTable(context, "userdata", query["tableName"]);
                case "tabletDownload/getDownloadDataList":
                    return DownloadDataList(context, query["lasttimeDownload"]);
                case "tabletDownload/getDataFile":
                    if (query["moduleId"] != null)
                    {
                        return SendModule(context, query["moduleId"]);
                    }
                    return SendTable(context, "tables", query["tableName"]);
                default:
                    return Send(context, 404, new Dictionary<string, object> { { "errorCode", "" } });
            }
        }

        /// <summary>
        /// 認証。登録した端末と一致すればトークンを発行し、不一致は WebApiCtrl が読むエラーコードで 500 を返す。
        /// </summary>
        private int OpenApi(HttpListenerContext context, string schoolCode, string randomString, string hash, string macAddress)
        {
            string errorCode = null;
            if (schoolCode != mSchoolCode)
            {
                errorCode = "1";
            }
            else if (randomString != mRandomString)
            {
                errorCode = "2";
            }
            else if (hash != mHash)
            {
                errorCode = "4";
            }
            else if (string.IsNullOrEmpty(macAddress))
            {
                errorCode = "5";
            }

            if (errorCode != null)
            {
                return Send(context, 500, new Dictionary<string, object> { { "errorCode", errorCode } });
            }

            string token = Guid.NewGuid().ToString("N");
            lock (mTokens)
            {
                mTokens.Add(token);
                File.WriteAllLines(TokensPath(), mTokens);
            }
            return Send(context, 200, new Dictionary<string, object> { { "token", token } });
        }

        private int Receive(HttpListenerContext context, string kind, Dictionary<string, byte[]> files)
        {
            if (files == null || files.Count == 0)
            {
                return Send(context, 400, new Dictionary<string, object> { { "errorCode", "" } });
            }

            string dir = Path.Combine(mDataDir, "received", kind);
            Directory.CreateDirectory(dir);
            foreach (KeyValuePair<string, byte[]> file in files)
            {
                File.WriteAllBytes(Path.Combine(dir, file.Key), file.Value);
            }
            return Send(context, 200, new Dictionary<string, object>());
        }

        private int UserInfoDataList(HttpListenerContext context)
        {
            ArrayList tables = new ArrayList();
            foreach (string csv in CsvFiles("userdata"))
            {
                tables.Add(TableItem(csv));
            }

            return Send(context, 200, new ArrayList
            {
                new Dictionary<string, object>(),
                new Dictionary<string, object> { { "downloadListId", Guid.NewGuid().ToString("N") } },
                new Dictionary<string, object>(),
                tables,
            });
        }

        /// <summary>
        /// ダウンロード一覧。lasttimeDownload より後に更新されたテーブルとモジュール(空なら全件)。
        /// </summary>
        private int DownloadDataList(HttpListenerContext context, string lastTimeDownload)
        {
            DateTime since = string.IsNullOrEmpty(lastTimeDownload)
                ? DateTime.MinValue
                : DateTime.ParseExact(lastTimeDownload, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);

            string[] allTables = CsvFiles("tables");
            ArrayList tables = new ArrayList();
            foreach (string csv in allTables.Where(f => File.GetLastWriteTime(f) > since))
            {
                tables.Add(TableItem(csv));
            }

            ArrayList modules = new ArrayList();
            string modulesCsv = Path.Combine(mDataDir, "modules.csv");
            foreach (string[] module in ReadCsv(modulesCsv))
            {
                string moduleDir = Path.Combine(mDataDir, "modules", module[0]);
                DateTime changed = Directory.Exists(moduleDir)
                    ? Directory.GetFiles(moduleDir, "*", SearchOption.AllDirectories).Select(File.GetLastWriteTime).DefaultIfEmpty(DateTime.MinValue).Max()
                    : File.GetLastWriteTime(modulesCsv);
                if (changed > since)
                {
                    modules.Add(new Dictionary<string, object> { { "moduleId", module[0] }, { "status", module[1] } });
                }
            }

            Dictionary<string, string> versions = ReadCsv(Path.Combine(mDataDir, "versions.csv")).ToDictionary(v => v[0], v => v[1]);
            string kanjiVersion;
            string moduleVersion;
            versions.TryGetValue("kanjiVersion", out kanjiVersion);
            versions.TryGetValue("moduleVersion", out moduleVersion);

            return Send(context, 200, new ArrayList
            {
                new Dictionary<string, object> { { "createDateTime", Now().ToString("yyyyMMddHHmmss") } },
                new Dictionary<string, object> { { "downloadListId", Guid.NewGuid().ToString("N") } },
                new Dictionary<string, object> { { "kanjiVersion", kanjiVersion ?? "" } },
                new Dictionary<string, object> { { "dbTableList", string.Join(",", allTables.Select(Path.GetFileNameWithoutExtension)) } },
                tables,
                new Dictionary<string, object> { { "moduleVersion", moduleVersion ?? "" } },
                modules,
            });
        }

        private int SendTable(HttpListenerContext context, string folder, string tableName)
        {
            string csv = Path.Combine(mDataDir, folder, Path.GetFileName(tableName ?? "") + ".csv");
            if (!File.Exists(csv))
            {
                return Send(context, 404, new Dictionary<string, object> { { "errorCode", "" } });
            }

            return SendZip(context, zip => zip.CreateEntryFromFile(csv, Path.GetFileName(csv)));
        }

        private int SendModule(HttpListenerContext context, string moduleId)
        {
            string moduleDir = Path.Combine(mDataDir, "modules", Path.GetFileName(moduleId));
            if (!Directory.Exists(moduleDir))
            {
                return Send(context, 404, new Dictionary<string, object> { { "errorCode", "" } });
            }

            return SendZip(context, zip =>
            {
                foreach (string file in Directory.GetFiles(moduleDir, "*", SearchOption.AllDirectories))
                {
                    zip.CreateEntryFromFile(file, file.Substring(moduleDir.Length + 1).Replace('\\', '/'));
                }
            });
        }

        private int SendZip(HttpListenerContext context, Action<ZipArchive> fill)
        {
            byte[] body;
            using (MemoryStream stream = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    fill(zip);
                }
                body = stream.ToArray();
            }
            return Send(context, 200, "application/zip", body);
        }

        private int Send(HttpListenerContext context, int status, object json)
        {
            return Send(context, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(mJson.Serialize(json)));
        }

        private int Send(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
            return status;
        }

        private string[] CsvFiles(string folder)
        {
            string dir = Path.Combine(mDataDir, folder);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.csv").OrderBy(f => f).ToArray() : new string[0];
        }

        private static Dictionary<string, object> TableItem(string csv)
        {
            return new Dictionary<string, object>
            {
                { "tableName", Path.GetFileNameWithoutExtension(csv) },
                { "dataCount", File.ReadAllLines(csv).Length.ToString() },
            };
        }

        private static IEnumerable<string[]> ReadCsv(string path)
        {
            if (!File.Exists(path))
            {
                return new string[0][];
            }
            return File.ReadAllLines(path).Where(l => l.Contains(',')).Select(l => l.Split(new[] { ',' }, 2).Select(s => s.Trim()).ToArray()).ToArray();
        }

        /// <summary>
        /// multipart/form-data を読み、文字列項目とファイル(ファイル名 → 中身)に分ける
        /// </summary>
        private static void ReadMultipart(HttpListenerRequest request, out Dictionary<string, string> form, out Dictionary<string, byte[]> files)
        {
            form = new Dictionary<string, string>();
            files = new Dictionary<string, byte[]>();

            string boundaryParam = request.ContentType.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("boundary="));
            if (boundaryParam == null)
            {
                return;
            }

            byte[] body;
            using (MemoryStream stream = new MemoryStream())
            {
                request.InputStream.CopyTo(stream);
                body = stream.ToArray();
            }

            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundaryParam.Substring("boundary=".Length).Trim('"'));
            byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            int start = IndexOf(body, delimiter, 0);
            while (start >= 0)
            {
                int partStart = start + delimiter.Length + 2;
                int next = IndexOf(body, delimiter, partStart);
                if (next < 0)
                {
                    break;
                }

                int headerStop = IndexOf(body, headerEnd, partStart);
                string headers = Encoding.UTF8.GetString(body, partStart, headerStop - partStart);
                int contentStart = headerStop + headerEnd.Length;
                byte[] content = new byte[next - 2 - contentStart];
                Array.Copy(body, contentStart, content, 0, content.Length);

                string name = HeaderParameter(headers, "name");
                string fileName = HeaderParameter(headers, "filename");
                if (fileName != null)
                {
                    files[Path.GetFileName(fileName)] = content;
                }
                else if (name != null)
                {
                    form[name] = Encoding.UTF8.GetString(content);
                }
                start = next;
            }
        }

        private static string HeaderParameter(string headers, string key)
        {
            foreach (string part in headers.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = part.Trim();
                if (trimmed.StartsWith(key + "="))
                {
                    return trimmed.Substring(key.Length + 1).Trim('"');
                }
            }
            return null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
