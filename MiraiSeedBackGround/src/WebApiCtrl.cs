/*
 * Wraps the server's HTTP web API for a background client. Each kind of request has a GetUrlFor
 * method, which joins the configured server base URL with a class segment and a method segment,
 * and an async Request method, which sends the call, logs it and turns the outcome into an
 * ERROR_CODE or a result object. Two static HttpClient instances are shared by every instance of
 * the class, and the constructor sets their User-Agent and timeouts before any request is made.
 * Most calls take a token, which RequestUserAuth obtains and RequestConnectionClose ends.
 * Exceptions raised inside a request are caught and reported as RETRY, and error codes from the
 * server map to the more specific values.
 */
using System;
using System.Management;
using System.IO;
using System.Collections;
using System.Net;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;

using System.Collections.Generic;

namespace MiraiSeedBackGround
{
    /// <summary>
    /// Holds no per-instance request state: every field used by the request methods is static or
    /// const, so results reach the caller only through the returned values.
    /// </summary>
    class WebApiCtrl
    {
        /// <summary>
        /// Rebuilt from the executable name and the OS caption and version each time the
        /// constructor runs, then sent as the User-Agent header by both clients.
        /// </summary>
        private static string mUserAgentStr = "";
        /// <summary>
        /// Used for every request except RequestDataDownload. Its timeout comes from
        /// ConnectTimeOut, so it covers authentication, checks, uploads, lists and user-data
        /// downloads.
        /// </summary>
        private static HttpClient webApiHttpClient = new HttpClient();
        /// <summary>
        /// Used only by RequestDataDownload, so that large file transfers are bounded by
        /// GetFileTimeOut instead of the shorter API timeout.
        /// </summary>
        private static HttpClient getFileHttpClient = new HttpClient();

        public const string RESPONSE_MOD_STATUS_REGIST = "0";
        public const string RESPONSE_MOD_STATUS_UPDATE = "1";
        public const string RESPONSE_MOD_STATUS_DELETE = "2";
        public const string RESPONSE_MOD_STATUS_CHANGE_ORDER = "3";

        /// <summary>
        /// Compared against the errorCode string of a successful check response. Only this exact
        /// value counts as free to communicate; any other value, including OTHER_USING, makes
        /// RequestCheck return RETRY.
        /// </summary>
        public const string RESPONSE_CHECK_NONE = "0";
        public const string RESPONSE_CHECK_OTHER_USING = "1";

        /// <summary>
        /// First path segment after ServerURL. The two are concatenated with no separator, so
        /// ServerURL has to end with a slash for the paths to come out right.
        /// </summary>
        private const string REQUEST_CLASS_AUTH = "authentication";
        private const string REQUEST_CLASS_WEBAPI_COMMON = "webApiCommon";
        private const string REQUEST_CLASS_COMMUNICATION = "communication";
        private const string REQUEST_CLASS_UPLOAD = "tabletUpload";
        private const string REQUEST_CLASS_DOWNLOAD = "tabletDownload";

        /// <summary>
        /// Second path segment, joined to a class segment with "/". For example,
        /// REQUEST_CLASS_DOWNLOAD with REQUEST_METHOD_GET_DATA_DOWNLOAD gives
        /// "tabletDownload/getDataFile" after the base URL.
        /// </summary>
        private const string REQUEST_METHOD_GET_SYSTEM_DATETIME = "getSysDatetime";
        private const string REQUEST_METHOD_GET_OPEN = "openApi";
        private const string REQUEST_METHOD_GET_CLOSE = "closeApi";
        private const string REQUEST_METHOD_POST_UPLOAD = "putDataFile";
        private const string REQUEST_METHOD_POST_IMAGE_UPLOAD = "putImageFile";
        private const string REQUEST_METHOD_GET_CHECK = "check";
        private const string REQUEST_METHOD_GET_USER_DATA_LIST = "getUserInfoDataList";
        private const string REQUEST_METHOD_GET_USER_DATA_DOWNLOAD = "getUserInfoDataFile";
        private const string REQUEST_METHOD_GET_DOWNLOAD_LIST = "getDownloadDataList";
        private const string REQUEST_METHOD_GET_DATA_DOWNLOAD = "getDataFile";

        /// <summary>
        /// Integer values of errorCode in the body of a 500 response to the authentication request.
        /// RequestUserAuth maps each one to its ERROR_CODE; any other number is logged as undefined
        /// and the result stays RETRY.
        /// </summary>
        private const int SERVER_ERROR_CODE_AUTH_SCHOOL_CODE  = 1;
        private const int SERVER_ERROR_CODE_AUTH_RANDOM_URL   = 2;
        private const int SERVER_ERROR_CODE_AUTH_AGREEMENT    = 3;
        private const int SERVER_ERROR_CODE_AUTH_HASH         = 4;
        private const int SERVER_ERROR_CODE_AUTH_MAC_ADDR     = 5;

        /// <summary>
        /// Returned by RequestSystemDatetime. serverDateTime keeps tick 0 unless result is NORMAL,
        /// so callers have to check result before using the time.
        /// </summary>
        public class ResultSystemTime
        {
            public ERROR_CODE result = ERROR_CODE.ERROR_MAX;
            public DateTime serverDateTime = new DateTime(0);
        }

        /// <summary>
        /// Returned by RequestUserAuth. token stays empty on every path except NORMAL.
        /// </summary>
        public class ResultUserAuth
        {
            public ERROR_CODE result = ERROR_CODE.ERROR_MAX;
            public string token = "";
        }

        /// <summary>
        /// Filled by RequestUserDownloadList: downloadListId identifies the list on the server, and
        /// tables holds one entry per table, with the table name and its data count as a string.
        /// </summary>
        public class UserDataInfo
        {
            public string downloadListId = "";
            public List<ListItem> tables = new List<ListItem>();
        }

        /// <summary>
        /// result starts as ERROR_MAX and info starts empty, so a failed call still returns
        /// non-null objects.
        /// </summary>
        public class ResultUserDataList
        {
            public ERROR_CODE result = ERROR_CODE.ERROR_MAX;
            public UserDataInfo info = new UserDataInfo();
        }

        /// <summary>
        /// Generic name and value pair. For tables, option carries dataCount; for modules, option
        /// carries the server's status string.
        /// </summary>
        public class ListItem
        {
            public string name = "";
            public string option = "";

            /// <summary>
            /// Stores both arguments unchanged; the request methods always pass the ToString of
            /// JSON values, so neither field is null there.
            /// </summary>
            public ListItem(string n, string o)
            {
                name = n;
                option = o;
            }
        }
        /// <summary>
        /// Filled by RequestDownloadList. Every string is copied verbatim from the JSON and is not
        /// parsed, so createDateTime and the version fields keep whatever format the server sends.
        /// </summary>
        public class DownloadInfo
        {
            public string createDateTime = "";
            public string downloadListId = "";
            public string kanjiVersion = "";
            public string dbTableList = "";
            public string moduleVersion = "";
            public List<ListItem> tables = new List<ListItem>();
            public List<ListItem> modules = new List<ListItem>();
        }

        /// <summary>
        /// result starts as ERROR_MAX and info starts as an empty DownloadInfo, so callers can read
        /// info even after a failure.
        /// </summary>
        public class ResultDownloadList
        {
            public ERROR_CODE result = ERROR_CODE.ERROR_MAX;
            public DownloadInfo info = new DownloadInfo();
        }

        /// <summary>
        /// Outcome of every request. The numeric values run from 0 to 8 in declaration order;
        /// NORMAL is 0 and ERROR_MAX is 8.
        /// </summary>
        public enum ERROR_CODE
        {
            NORMAL = 0,
            /// <summary>
            /// Returned for timeouts, exceptions and non-success statuses that carry no specific
            /// code, and by RequestCheck when another terminal is reported busy.
            /// </summary>
            RETRY,
            ERROR_SCHOOL_CODE,
            ERROR_RANDOM_URL,
            ERROR_SCHOOL_AGREEMENT,
            ERROR_HASH,
            ERROR_MAC_ADDRESS,
            /// <summary>
            /// Set when a failed response body has a non-empty errorCode; any non-empty code maps
            /// here, whatever its value.
            /// </summary>
            ERROR_TOKEN,
            /// <summary>
            /// Used as the initial "not decided" value. It is also returned unchanged when a path
            /// sets nothing else, such as a failed upload whose errorCode is empty, or a download
            /// target that resolves outside the output folder.
            /// </summary>
            ERROR_MAX,
        }

        /// <summary>
        /// Builds the User-Agent text and configures both shared clients. Because the clients are
        /// static, every construction adds the header again and reassigns the timeouts on the same
        /// two objects.
        /// </summary>
        public WebApiCtrl()
        {
            // Only the file name of the running assembly is used, without its directory, so the
            // header does not depend on the install path.
            string fileName = System.IO.Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string osCaption = "";
            string osVersion = "";
            // Queries WMI for the operating system. The loop keeps the values of the last instance
            // returned, and each ManagementObject is disposed once its two properties have been
            // read.
            ManagementClass osClass = new ManagementClass("Win32_OperatingSystem");
            ManagementObjectCollection osObjects = osClass.GetInstances();
            foreach (ManagementObject osObject in osObjects)
            {
                osCaption = osObject["Caption"].ToString();
                osVersion = osObject["Version"].ToString();
                osObject.Dispose();
            }
            osObjects.Dispose();
            osClass.Dispose();
            // For example, an executable "App.exe" on an OS whose Caption is C and Version is V
            // gives "App.exe (C/Version:V)".
            mUserAgentStr = fileName + " (" + osCaption + "/Version:" + osVersion + ")";
            webApiHttpClient.DefaultRequestHeaders.Add("User-Agent", mUserAgentStr);
            // ConnectTimeOut is read as milliseconds; a value of 30000 gives a 30-second limit on
            // each whole request made through this client.
            webApiHttpClient.Timeout = TimeSpan.FromMilliseconds(AppUtil.Config.ConnectTimeOut);

            // ファイル転送なので現在の仕様では、設定ファイルで設定された接続タイムアウト値は無効とする。
            getFileHttpClient.DefaultRequestHeaders.Add("User-Agent", mUserAgentStr);
            // GetFileTimeOut is also read as milliseconds and applies only to downloads through
            // getFileHttpClient.
            getFileHttpClient.Timeout = TimeSpan.FromMilliseconds(AppUtil.Config.GetFileTimeOut);
        }

        //// システム日時取得要求 ////
        public string GetUrlForSystemDatetime()
        {
            // Needs no token or query string; the request is a plain GET on this path.
            string url = AppUtil.Config.ServerURL + REQUEST_CLASS_WEBAPI_COMMON + "/" + REQUEST_METHOD_GET_SYSTEM_DATETIME;

            return url;
        }
        /// <summary>
        /// Fetches the server clock. A success status with a parsable body gives NORMAL and the
        /// time; anything else gives RETRY.
        /// </summary>
        public async Task<ResultSystemTime> RequestSystemDatetime()
        {
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, "Start");

            ResultSystemTime ret = new ResultSystemTime();
            ret.result = ERROR_CODE.ERROR_MAX;

            string url = GetUrlForSystemDatetime() ;
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("要求URL={0}", url));

            try
            {
                HttpResponseMessage responseMessage = await webApiHttpClient.GetAsync(url);

                // The body is read before the status check but parsed only on success, so error
                // bodies that are not JSON cause no exception here.
                string responseBodyAsText = await responseMessage.Content.ReadAsStringAsync();

                if (responseMessage.IsSuccessStatusCode)
                {
                    JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                    // The body must be a JSON object with a systemDateTime key; a missing key
                    // throws KeyNotFoundException, which the general catch turns into RETRY.
                    Dictionary<string, object> jsonDic = jsonSerializer.Deserialize<Dictionary<string, object>>(responseBodyAsText);

                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, string.Format("システム日時取得正常終了。systemDateTime=[{0}]", jsonDic["systemDateTime"]));

                    string date = jsonDic["systemDateTime"].ToString();

                    // The value must be exactly 17 digits: 4 for the year, then 2 each for month,
                    // day, hour, minute and second, and 3 for milliseconds. Any other shape throws
                    // FormatException and ends as RETRY. The result has DateTimeKind.Unspecified.
                    ret.serverDateTime = DateTime.ParseExact(date, "yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);

                    ret.result = ERROR_CODE.NORMAL;
                }
                else
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("システム日時取得要求失敗。ステータスコード[{0}]", responseMessage.StatusCode));
                    // A non-success status is treated as temporary; the body is not examined.
                    ret.result = ERROR_CODE.RETRY;
                }
            }
            catch (TaskCanceledException toe)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "システム日時取得要求タイムアウト。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, toe.Message);
                ret.result = ERROR_CODE.RETRY;
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "システム日時取得要求失敗。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                ret.result = ERROR_CODE.RETRY;
            }

            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("End. ret=[{0}]", ret.result));
            return ret;
        }
    
        //// 認証要求 ////
        public string GetUrlForUserAuth()
        {
            // Base of the authentication request; the query parameters are added by
            // RequestUserAuth.
            string url = AppUtil.Config.ServerURL + REQUEST_CLASS_AUTH + "/" + REQUEST_METHOD_GET_OPEN;
            return url;
        }
        // トークンを要求する
        public async Task<ResultUserAuth> RequestUserAuth(string schoolCode, string forLoginUrlRandomString, string hashString, string macAdress)
        {
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("Start. schoolCode=[{0}], forLoginUrlRandomString=[{1}], hashString=[{2}], macAdress=[{3}]", schoolCode, forLoginUrlRandomString, hashString, macAdress));

            ResultUserAuth ret = new ResultUserAuth();
            ret.result = ERROR_CODE.ERROR_MAX;

            // Values are inserted as given, with no URL escaping, so the server receives whatever
            // characters the caller passes. The parameter is spelled "macAddress" on the wire,
            // unlike the argument name.
            string url = string.Format(
                "{0}?{1}={2}&{3}={4}&{5}={6}&{7}={8}",
                 GetUrlForUserAuth(), 
                 "schoolCode", schoolCode,
                 "forLoginUrlRandomString", forLoginUrlRandomString,
                 "hashString", hashString,
                 "macAddress", macAdress
                 );

            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("要求URL={0}", url));

            try
            {
                HttpResponseMessage responseMessage = await webApiHttpClient.GetAsync(url);
                string responseBodyAsText = await responseMessage.Content.ReadAsStringAsync();
                JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                // Deserialization happens before the status check, so a body that is not JSON
                // throws on every status and ends as RETRY, even for a 500 that would otherwise be
                // mapped.
                Dictionary<string, object> jsonDic = jsonSerializer.Deserialize<Dictionary<string, object>>(responseBodyAsText);

                if (responseMessage.IsSuccessStatusCode)
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, "認証要求成功。");
                    // The success body must contain a token key; its value is converted with
                    // ToString and not validated.
                    ret.token = jsonDic["token"].ToString();
                    ret.result = ERROR_CODE.NORMAL;
                }
                else
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("認証要求失敗。ステータスコード[{0}]", responseMessage.StatusCode));
                    // RETRY is the default for every failed status; only a 500 with a known
                    // errorCode replaces it below.
                    ret.result = ERROR_CODE.RETRY;

                    if (responseMessage.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        // int.Parse throws if errorCode is missing or not an integer, and the
                        // general catch then resets the result to RETRY. For example,
                        // {"errorCode":"4"} gives 4, which maps to ERROR_HASH.
                        int errorCode = int.Parse(jsonDic["errorCode"].ToString());
                        if (errorCode == SERVER_ERROR_CODE_AUTH_SCHOOL_CODE)
                        {
                            ret.result = ERROR_CODE.ERROR_SCHOOL_CODE;
                            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, String.Format("[認証要求失敗]{0}:学校コード不正[{1}]。", errorCode, schoolCode));
                        }
                        else if (errorCode == SERVER_ERROR_CODE_AUTH_RANDOM_URL)
                        {
                            ret.result = ERROR_CODE.ERROR_RANDOM_URL;
                            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, String.Format("[認証要求失敗]{0}:ログインURLランダム値不正[{1}]。", errorCode, forLoginUrlRandomString));
                        }
                        else if (errorCode == SERVER_ERROR_CODE_AUTH_AGREEMENT)
                        {
                            ret.result = ERROR_CODE.ERROR_SCHOOL_AGREEMENT;
                            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, String.Format("[認証要求失敗]{0}:学校契約不正。", errorCode));
                        }
                        else if (errorCode == SERVER_ERROR_CODE_AUTH_HASH)
                        {
                            ret.result = ERROR_CODE.ERROR_HASH;
                            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, String.Format("[認証要求失敗]{0}:ハッシュ値不正。[{1}]", errorCode, hashString));
                        }
                        else if (errorCode == SERVER_ERROR_CODE_AUTH_MAC_ADDR)
                        {
                            ret.result = ERROR_CODE.ERROR_MAC_ADDRESS;
                            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, String.Format("[認証要求失敗]{0}:MACアドレス不正。[{1}]", errorCode, macAdress));
                        }
                        else
                        {
                            // An unknown number leaves the result as RETRY, set above, so callers
                            // retry instead of treating it as a permanent error.
                            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, String.Format("[認証要求失敗]{0}:未定義のエラー。", errorCode));
                        }
                    }
                }
            }
            catch (TaskCanceledException toe)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "認証要求タイムアウト。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, toe.Message);
                ret.result = ERROR_CODE.RETRY;
            }
            catch(Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "認証要求失敗。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                ret.result = ERROR_CODE.RETRY;
            }

            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("End. ret=[{0}]", ret.result));
            return ret;
        }


        //// 接続終了要求 ////
        public string GetUrlConnectionClose()
        {
            // Shares the authentication class segment with the open request but uses the close
            // method.
            string url = AppUtil.Config.ServerURL + REQUEST_CLASS_AUTH + "/" + REQUEST_METHOD_GET_CLOSE;
            return url;
        }
        // 接続終了要求
        public async Task<ERROR_CODE> RequestConnectionClose(string schoolCode, string forLoginUrlRandomString, string hashString, string token)
        {
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("Start. schoolCode=[{0}], forLoginUrlRandomString=[{1}], hashString=[{2}], token=[{3}]", schoolCode, forLoginUrlRandomString, hashString, token));
            ERROR_CODE ret = ERROR_CODE.ERROR_MAX;

            // Passes the same school code, random string and hash as authentication, but sends the
            // token where authentication sent the MAC address.
            string url = string.Format(
                "{0}?{1}={2}&{3}={4}&{5}={6}&{7}={8}",
                 GetUrlConnectionClose(),
                "schoolCode", schoolCode,
                "forLoginUrlRandomString", forLoginUrlRandomString,
                "hashString", hashString,
                "token", token
                );

            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("要求URL={0}", url));

            try
            {
                HttpResponseMessage responseMessage = await webApiHttpClient.GetAsync(url);

                if (responseMessage.IsSuccessStatusCode)
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, "接続終了要求成功。");
                    ret = ERROR_CODE.NORMAL;
                }
                else
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("接続終了要求失敗。ステータスコード[{0}]", responseMessage.StatusCode));
                    ret = ERROR_CODE.RETRY;
                }
            }
            catch (TaskCanceledException toe)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "接続終了要求タイムアウト。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, toe.Message);
                ret = ERROR_CODE.RETRY;
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "接続終了要求失敗。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                ret = ERROR_CODE.RETRY;
            }

            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("End. ret=[{0}]", ret));
            return ret;
        }

        //// データ取込要求 ////
        public string GetUrlForUpload()
        {
            // Upload path for data files; the image upload uses the same class segment with a
            // different method.
            string url = AppUtil.Config.ServerURL + REQUEST_CLASS_UPLOAD + "/" + REQUEST_METHOD_POST_UPLOAD;
            return url;
        }

        /// <summary>
        /// Posts one local file as multipart form data. On success the local file is deleted
        /// through AppUtil.Common.DeleteFile, so a NORMAL result means the file is no longer at
        /// filePath.
        /// </summary>
        public async Task<ERROR_CODE> RequestUpload(string token, string filePath, string aplVersion)
        {
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("Start. token=[{0}], filePath=[{1}]", token, filePath));
            ERROR_CODE ret = ERROR_CODE.ERROR_MAX;

            string url = GetUrlForUpload();
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("要求URL={0}", url));

            try
            {
                // The form has three parts: token, then the file under formFile with its own file
                // name, then aplVersion. The server reads them by these part names.
                MultipartFormDataContent content = new MultipartFormDataContent();
                content.Add(new StringContent(token), "token");
                // The whole file is read into memory before sending. If the file is missing or
                // locked, ReadAllBytes throws and the method returns RETRY without contacting the
                // server.
                var byteContent = new ByteArrayContent(File.ReadAllBytes(filePath));
                // The part is always labelled application/zip, whatever the file's extension.
                byteContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
                content.Add(byteContent, "formFile", System.IO.Path.GetFileName(filePath));
                content.Add(new StringContent(aplVersion), "aplVersion");

                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("アップロード要求。[{0}]", filePath));
                HttpResponseMessage responseMessage = await webApiHttpClient.PostAsync(url, content);

                if (responseMessage.IsSuccessStatusCode)
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, string.Format("アップロード要求成功。[{0}]", filePath));
                    // Deletion comes only after a success status, so on any failure the file stays
                    // in place for a later attempt.
                    AppUtil.Common.DeleteFile(filePath);
                    ret = ERROR_CODE.NORMAL;
                }
                else
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("アップロード要求失敗。ステータスコード[{0}]", responseMessage.StatusCode));

                    string responseBodyAsText = await responseMessage.Content.ReadAsStringAsync();
                    JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                    // The body of a failed upload must be a JSON object with an errorCode key;
                    // otherwise the exception turns the result into RETRY.
                    Dictionary<string, object> jsonDic = jsonSerializer.Deserialize<Dictionary<string, object>>(responseBodyAsText);

                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("エラーコード[{0}]", jsonDic["errorCode"].ToString()));

                    // Any non-empty errorCode, whatever its value, is reported as ERROR_TOKEN. An
                    // empty one leaves the result as ERROR_MAX.
                    if (0 != jsonDic["errorCode"].ToString().Length)
                    {
                        AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "アップロード要求トークンエラー。");
                        ret = ERROR_CODE.ERROR_TOKEN;
                    }
                }
            }
            catch (TaskCanceledException toe)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "アップロード要求タイムアウト。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, toe.Message);
                ret = ERROR_CODE.RETRY;
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "アップロード要求失敗。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                ret = ERROR_CODE.RETRY;
            }

            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("End. ret=[{0}]", ret));
            return ret;
        }

        //// 通信可能確認要求 ////
        public string GetUrlForCheck()
        {
            string url = AppUtil.Config.ServerURL + REQUEST_CLASS_COMMUNICATION + "/" + REQUEST_METHOD_GET_CHECK;
            return url;
        }
        /// <summary>
        /// Asks whether communication may start. A success status with errorCode equal to
        /// RESPONSE_CHECK_NONE gives NORMAL, a success status with any other code gives RETRY, and
        /// a failure status with a non-empty code gives ERROR_TOKEN.
        /// </summary>
        public async Task<ERROR_CODE> RequestCheck(string token)
        {
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("Start. token=[{0}]", token));
            ERROR_CODE ret = ERROR_CODE.ERROR_MAX;

            string url = string.Format(
                "{0}?{1}={2}",
                 GetUrlForCheck(),
                "token", token
                );

            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("要求URL={0}", url));

            try
            {
                HttpResponseMessage responseMessage = await webApiHttpClient.GetAsync(url);
                string responseBodyAsText = await responseMessage.Content.ReadAsStringAsync();
                JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                // The body is parsed on every status, so a success response without an errorCode
                // key, or a body that is not JSON, ends in the catch as RETRY.
                Dictionary<string, object> jsonDic = jsonSerializer.Deserialize<Dictionary<string, object>>(responseBodyAsText);

                if (responseMessage.IsSuccessStatusCode)
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, string.Format("通信可能確認正常終了。errorCode=[{0}]", jsonDic["errorCode"]));

                    // Compared as a string. For example, "0" gives NORMAL, while "1"
                    // (RESPONSE_CHECK_OTHER_USING) or any other text gives RETRY.
                    if (jsonDic["errorCode"].ToString() != RESPONSE_CHECK_NONE)
                    {
                        AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.WARN, "通信可能確認：他端末が画像アップロード中。");
                        ret = ERROR_CODE.RETRY;
                    }
                    else
                    {
                        ret = ERROR_CODE.NORMAL;
                    }
                }
                else
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("通信可能確認要求失敗。ステータスコード[{0}]", responseMessage.StatusCode));
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("エラーコード[{0}]", jsonDic["errorCode"].ToString()));

                    // A failure status whose errorCode is empty sets nothing here, so the method
                    // returns ERROR_MAX.
                    if (0 != jsonDic["errorCode"].ToString().Length)
                    {
                        AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "通信可能確認要求トークンエラー。");
                        ret = ERROR_CODE.ERROR_TOKEN;
                    }
                }
            }
            catch (TaskCanceledException toe)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "通信可能確認要求タイムアウト。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, toe.Message);
                ret = ERROR_CODE.RETRY;
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "通信可能確認要求失敗。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                ret = ERROR_CODE.RETRY;
            }

            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("End. ret=[{0}]", ret));
            return ret;
        }


        //// 画像取込要求 ////
        public string GetUrlForImageUpload()
        {
            string url = AppUtil.Config.ServerURL + REQUEST_CLASS_UPLOAD + "/" + REQUEST_METHOD_POST_IMAGE_UPLOAD;
            return url;
        }

        /// <summary>
        /// Same flow as RequestUpload but posts to the image method. The form part names and the
        /// zip content type are the same, and the local file is deleted only after a success
        /// status.
        /// </summary>
        public async Task<ERROR_CODE> RequestImageUpload(string token, string filePath, string aplVersion)
        {
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("Start. token=[{0}], filePath=[{1}]", token, filePath));
            ERROR_CODE ret = ERROR_CODE.ERROR_MAX;

            string url = GetUrlForImageUpload();
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("要求URL={0}", url));

            try
            {
                MultipartFormDataContent content = new MultipartFormDataContent();
                content.Add(new StringContent(token), "token");
                // Reading happens inside the try, so a missing image file becomes RETRY rather
                // than an exception for the caller.
                var byteContent = new ByteArrayContent(File.ReadAllBytes(filePath));
                byteContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
                content.Add(byteContent, "formFile", System.IO.Path.GetFileName(filePath));
                content.Add(new StringContent(aplVersion), "aplVersion");

                HttpResponseMessage responseMessage = await webApiHttpClient.PostAsync(url, content);

                if (responseMessage.IsSuccessStatusCode)
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, string.Format("画像アップロード要求要求成功。[{0}]", filePath));
                    AppUtil.Common.DeleteFile(filePath);
                    ret = ERROR_CODE.NORMAL;
                }
                else
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("画像アップロード要求失敗。ステータスコード[{0}]", responseMessage.StatusCode));

                    string responseBodyAsText = await responseMessage.Content.ReadAsStringAsync();
                    JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                    Dictionary<string, object> jsonDic = jsonSerializer.Deserialize<Dictionary<string, object>>(responseBodyAsText);

                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("エラーコード[{0}]", jsonDic["errorCode"].ToString()));

                    if (0 != jsonDic["errorCode"].ToString().Length)
                    {
                        AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "画像アップロード要求トークンエラー。");
                        ret = ERROR_CODE.ERROR_TOKEN;
                    }
                }
            }
            catch (TaskCanceledException toe)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "画像アップロード要求タイムアウト。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, toe.Message);
                ret = ERROR_CODE.RETRY;
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "画像アップロード要求失敗。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                ret = ERROR_CODE.RETRY;
            }

            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("End. ret=[{0}]", ret));
            return ret;
        }
        //// ユーザデータリスト取得要求 ////
        public string GetUrlForUserDownloadList()
        {
            // The list of user tables and the file download for each table share the
            // tabletDownload class segment.
            string url = AppUtil.Config.ServerURL + REQUEST_CLASS_DOWNLOAD + "/" + REQUEST_METHOD_GET_USER_DATA_LIST;
           return url;
        }
        /// <summary>
        /// Fetches the list of user tables available for download. A successful response is a JSON
        /// array whose elements are read by position, and the list id is returned together with one
        /// ListItem per table.
        /// </summary>
        public async Task<ResultUserDataList> RequestUserDownloadList(string token)
        {
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("Start. token=[{0}]", token));

            ResultUserDataList ret = new ResultUserDataList();
            ret.result = ERROR_CODE.ERROR_MAX;

            string url = string.Format(
                "{0}?{1}={2}",
                 GetUrlForUserDownloadList(),
                 "token", token
                );

            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("要求URL={0}", url));

            try
            {
                HttpResponseMessage responseMessage = await webApiHttpClient.GetAsync(url);
                string responseBodyAsText = await responseMessage.Content.ReadAsStringAsync();
                // The full response body is logged at INFO level, on failure as well as on
                // success.
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, string.Format("Json返却値={0}", responseBodyAsText));

                JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();

                if (responseMessage.IsSuccessStatusCode)
                {
                    // Positions matter: element 1 must be an object with downloadListId, and
                    // element 3 must be an array of objects with tableName and dataCount. Elements
                    // 0 and 2 are cast but not read. A shorter array or a wrong type throws and
                    // ends as RETRY.
                    ArrayList ParentNodes = jsonSerializer.Deserialize<ArrayList>(responseBodyAsText);
                    Dictionary<string, object> responseCommon = (Dictionary<string, object>)ParentNodes[0];
                    Dictionary<string, object> endUserDownloadDataListDto = (Dictionary<string, object>)ParentNodes[1];
                    Dictionary<string, object> cmnSchoolApiDownloadDataListResponse = (Dictionary<string, object>)ParentNodes[2];
                    ArrayList endUserDownloadDataListItemDtoList = (ArrayList)ParentNodes[3];

                    // Set before the fields are read; if a later key is missing, the exception
                    // handler overwrites it with RETRY, so a partly filled info can come back with
                    // RETRY.
                    ret.result = ERROR_CODE.NORMAL;
                    ret.info.downloadListId = endUserDownloadDataListDto["downloadListId"].ToString();

                    // An empty array leaves tables empty while the result stays NORMAL.
                    for (int i = 0; i < endUserDownloadDataListItemDtoList.Count ; i++)
                    {
                        Dictionary<string, object> DecendantsNodes = (Dictionary<string, object>)endUserDownloadDataListItemDtoList[i];
                        ret.info.tables.Add(new ListItem(DecendantsNodes["tableName"].ToString(), DecendantsNodes["dataCount"].ToString()));
                    }

                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, "ユーザデータ一覧取得要求成功。");
                }
                else
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("ユーザデータ一覧取得要求失敗。ステータスコード[{0}]", responseMessage.StatusCode));
                    // On failure the body is read as a single object, unlike the array on success,
                    // and only its errorCode is used.
                    Dictionary<string, object> jsonDic = jsonSerializer.Deserialize<Dictionary<string, object>>(responseBodyAsText);
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("エラーコード[{0}]", jsonDic["errorCode"].ToString()));

                    if (0 != jsonDic["errorCode"].ToString().Length)
                    {
                        AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "ユーザデータ一覧要求。トークンエラー。");
                        ret.result = ERROR_CODE.ERROR_TOKEN;
                    }
                }
            }
            catch (TaskCanceledException toe)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "ユーザデータ一覧取得要求タイムアウト");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, toe.Message);
                ret.result = ERROR_CODE.RETRY;
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "ユーザデータ一覧要求失敗。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                ret.result = ERROR_CODE.RETRY;
            }

            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("End. ret=[{0}]", ret.result));
            return ret;
        }

        //// ユーザデータ取得要求 ////
        public string GetUrlForUserDataDownload()
        {
            // Same class segment as the user list, with the user-data file method.
            string url = AppUtil.Config.ServerURL + REQUEST_CLASS_DOWNLOAD + "/" + REQUEST_METHOD_GET_USER_DATA_DOWNLOAD;
            return url;
        }
        /// <summary>
        /// Downloads one user table as a zip into outPath, named after targetName. It uses the API
        /// client and its shorter timeout, not the file client.
        /// </summary>
        public async Task<ERROR_CODE> RequestUserDataDownload(string token, string targetName, string listId, string outPath)
        {
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("Start. token=[{0}], targetName=[{1}], listId=[{2}], outPath=[{3}]", token, targetName, listId, outPath ));
            ERROR_CODE ret = ERROR_CODE.ERROR_MAX;

            // The table is requested by name within the list id that RequestUserDownloadList
            // returned.
            string url = string.Format(
                "{0}?{1}={2}&{3}={4}&{5}={6}",
                 GetUrlForUserDataDownload(),
                 "token", token,
                 "downloadDataListId", listId,
                 "tableName", targetName
                );

            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("要求URL={0}", url));

            // The file path is built from targetName, which comes from the caller. For example,
            // outPath "out" with targetName "A" gives out\A.zip, while a name such as "..\A"
            // resolves outside "out" and is rejected before any request is made.
            string filePath = System.IO.Path.Combine(outPath, targetName) + ".zip";
            if (!IsInsideFolder(outPath, filePath))
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("ユーザデータダウンロード要求失敗。出力先不正[{0}]", targetName));
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("End. ret=[{0}]", ret));
                // Returns ERROR_MAX, not RETRY, and no file is created or deleted.
                return ret;
            }
            try
            {
                // ResponseHeadersRead makes GetAsync return once the headers arrive, so the body
                // can be streamed into the file instead of being buffered whole in memory first.
                HttpResponseMessage responseMessage = await webApiHttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);

                if (responseMessage.IsSuccessStatusCode)
                {
                    // File.Create truncates any existing file with the same name. The file is
                    // created only after a success status.
                    using (var fileStream = File.Create(filePath))
                    {
                        using (var strm = await responseMessage.Content.ReadAsStreamAsync()) // .net4.5
                        {
                            // The copy is synchronous on the response stream. An exception
                            // part-way through leaves a partial file, which the catch blocks below
                            // delete.
                            strm.CopyTo(fileStream);
                            fileStream.Flush();
                            // NORMAL is set only after the whole body has been copied and flushed;
                            // the using blocks then close the file.
                            ret = ERROR_CODE.NORMAL;

                            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, "ユーザデータダウンロード要求成功。");
                       }
                    }
                }
                else
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("ユーザデータダウンロード要求失敗。ステータスコード[{0}]", responseMessage.StatusCode));

                    // Error bodies are read in full as text and must be a JSON object with
                    // errorCode; otherwise the exception path returns RETRY and deletes the file.
                    string responseBodyAsText = await responseMessage.Content.ReadAsStringAsync();
                    JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                    Dictionary<string, object> jsonDic = jsonSerializer.Deserialize<Dictionary<string, object>>(responseBodyAsText);

                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("エラーコード[{0}]", jsonDic["errorCode"].ToString()));

                    if (0 != jsonDic["errorCode"].ToString().Length)
                    {
                        AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "ユーザデータダウンロード要求トークンエラー。");
                        ret = ERROR_CODE.ERROR_TOKEN;
                    }
                    // ステータスコード不正なのでファイル削除
                    AppUtil.Common.DeleteFile(filePath);
                }
            }
            catch (TaskCanceledException toe)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "ユーザデータダウンロード要求タイムアウト。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, toe.Message);
                // 接続失敗したのでファイル削除
                AppUtil.Common.DeleteFile(filePath);
                ret = ERROR_CODE.RETRY;
             }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "ユーザデータダウンロード要求失敗。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                // 接続失敗したのでファイル削除
                AppUtil.Common.DeleteFile(filePath);
                ret = ERROR_CODE.RETRY;
            }

            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("End. ret=[{0}]", ret));
            return ret;
        }

        //// データリスト取得要求 ////
        public string GetUrlForDownloadList()
        {
            // Path of the general download list, which covers both tables and modules.
            string url = AppUtil.Config.ServerURL + REQUEST_CLASS_DOWNLOAD + "/" + REQUEST_METHOD_GET_DOWNLOAD_LIST;
            return url;
        }
        /// <summary>
        /// Fetches what should be downloaded, given the last download time and the client's current
        /// versions. A successful response is a JSON array read by position, and the result holds
        /// list metadata together with the table and module lists.
        /// </summary>
        public async Task<ResultDownloadList> RequestDownloadList(string token, string lastDate, string modVersion, string kanVersion, string aplVersion)
        {
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("Start. token=[{0}], lastDate=[{1}], modVersion=[{2}], kanVersion=[{3}], aplVersion=[{4}]", 
                token, lastDate, modVersion, kanVersion, aplVersion));

            ResultDownloadList ret = new ResultDownloadList();
            ret.result = ERROR_CODE.ERROR_MAX;

            // The arguments are renamed on the wire: lastDate is sent as lasttimeDownload,
            // modVersion as tabDrillVersion and kanVersion as tabKanjiVersion.
            string url = string.Format(
                "{0}?{1}={2}&{3}={4}&{5}={6}&{7}={8}&{9}={10}",
                 GetUrlForDownloadList(),
                 "token", token,
                 "lasttimeDownload", lastDate,
                 "tabDrillVersion", modVersion,
                 "tabKanjiVersion", kanVersion,
                 "aplVersion", aplVersion

                );

            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("要求URL={0}", url));

            try
            {
                HttpResponseMessage responseMessage = await webApiHttpClient.GetAsync(url);
                string responseBodyAsText = await responseMessage.Content.ReadAsStringAsync();
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, string.Format("Json返却値={0}", responseBodyAsText));

                JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();

                if (responseMessage.IsSuccessStatusCode)
                {
                    // Seven positions are expected: 0 responseCommon with createDateTime, 1 with
                    // downloadListId, 2 with kanjiVersion, 3 with dbTableList, 4 an array of
                    // tables, 5 with moduleVersion and 6 an array of modules. Any missing element,
                    // wrong type or missing key throws and gives RETRY.
                    ArrayList ParentNodes = jsonSerializer.Deserialize<ArrayList>(responseBodyAsText);
                    Dictionary<string, object> responseCommon = (Dictionary<string, object>)ParentNodes[0];
                    Dictionary<string, object> endTablDownloadDataListDto = (Dictionary<string, object>)ParentNodes[1];
                    Dictionary<string, object> tabKanjiVersionListDto = (Dictionary<string, object>)ParentNodes[2];
                    Dictionary<string, object> tabDburlListDto = (Dictionary<string, object>)ParentNodes[3];
                    ArrayList tableInfoList = (ArrayList)ParentNodes[4];
                    Dictionary<string, object> tabDrillVersionListDto = (Dictionary<string, object>)ParentNodes[5];
                    ArrayList moduleInfoList = (ArrayList)ParentNodes[6];

                    // Set before the fields are filled, so an exception while reading them
                    // replaces it with RETRY while info may already hold some values.
                    ret.result = ERROR_CODE.NORMAL;
                    ret.info.createDateTime = responseCommon["createDateTime"].ToString();
                    ret.info.downloadListId = endTablDownloadDataListDto["downloadListId"].ToString();
                    ret.info.kanjiVersion = tabKanjiVersionListDto["kanjiVersion"].ToString();
                    ret.info.dbTableList = tabDburlListDto["dbTableList"].ToString();
                    ret.info.moduleVersion = tabDrillVersionListDto["moduleVersion"].ToString();

                    // Each table entry keeps its name and dataCount; the order is the server's.
                    for (int i = 0; i < tableInfoList.Count; i++)
                    {
                        Dictionary<string, object> DecendantsNodes = (Dictionary<string, object>)tableInfoList[i];
                        ret.info.tables.Add(new ListItem(DecendantsNodes["tableName"].ToString(), DecendantsNodes["dataCount"].ToString()));
                    }

                    // Each module entry keeps moduleId as name and status as option, so callers
                    // decide from option what to do with each module.
                    for (int i = 0; i < moduleInfoList.Count; i++)
                    {
                        Dictionary<string, object> DecendantsNodes = (Dictionary<string, object>)moduleInfoList[i];
                        ret.info.modules.Add(new ListItem(DecendantsNodes["moduleId"].ToString(), DecendantsNodes["status"].ToString()));
                    }

                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, "ダウンロード一覧取得要求成功。");
                }
                else
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("ダウンロード一覧取得要求失敗。ステータスコード[{0}]", responseMessage.StatusCode));
                    // Failure bodies are parsed as one object; any non-empty errorCode gives
                    // ERROR_TOKEN, and an empty one leaves ERROR_MAX.
                    Dictionary<string, object> jsonDic = jsonSerializer.Deserialize<Dictionary<string, object>>(responseBodyAsText);
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("エラーコード[{0}]", jsonDic["errorCode"].ToString()));

                    if (0 != jsonDic["errorCode"].ToString().Length)
                    {
                        AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "ダウンロード一覧要求。トークンエラー。");
                        ret.result = ERROR_CODE.ERROR_TOKEN;
                    }
                }
            }
            catch (TaskCanceledException toe)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "ダウンロード一覧取得要求タイムアウト");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, toe.Message);
                ret.result = ERROR_CODE.RETRY;
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "ダウンロード一覧要求失敗。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, ex.Message);
                ret.result = ERROR_CODE.RETRY;
            }

            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("End. ret=[{0}]", ret.result));
            return ret;
        }

        //// データ取得要求 ////
        public string GetUrlForDataDownload()
        {
            // Shared by table and module downloads; the query string decides which kind is
            // fetched.
            string url = AppUtil.Config.ServerURL + REQUEST_CLASS_DOWNLOAD + "/" + REQUEST_METHOD_GET_DATA_DOWNLOAD;
            return url;
        }
        /// <summary>
        /// Downloads a single table or module as a zip into outPath. It uses getFileHttpClient and
        /// its file timeout, and follows the same file handling as RequestUserDataDownload.
        /// </summary>
        public async Task<ERROR_CODE> RequestDataDownload(string token, string targetName, string listId, string outPath, bool isModule)
        {
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("Start. token=[{0}], targetName=[{1}], listId=[{2}], outPath=[{3}], isModule=[{4}]",
                token, targetName, listId, outPath, isModule));
            ERROR_CODE ret = ERROR_CODE.ERROR_MAX;

            string url = "";
            // isModule selects the parameter name: true sends targetName as moduleId, false sends
            // it as tableName. The saved file is named targetName plus ".zip" in both cases.
            if(isModule)
            {
                url = string.Format(
                    "{0}?{1}={2}&{3}={4}&{5}={6}",
                    GetUrlForDataDownload(), 
                    "token", token, 
                    "downloadDataListId", listId,
                    "moduleId", targetName
                    );
            }
            else
            {
                url = string.Format(
                    "{0}?{1}={2}&{3}={4}&{5}={6}",
                    GetUrlForDataDownload(), 
                    "token", token,
                    "downloadDataListId", listId,
                    "tableName", targetName
                    );
            }
            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("要求URL={0}", url));

            string filePath = System.IO.Path.Combine(outPath, targetName) + ".zip";
            // Same containment check as the user download; a rejected path returns ERROR_MAX
            // without sending the request.
            if (!IsInsideFolder(outPath, filePath))
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("データダウンロード要求失敗。出力先不正[{0}]", targetName));
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("End. ret=[{0}]", ret));
                return ret;
            }

            try
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, string.Format("データダウンロード要求。[{0}]", targetName));
                // Streams through the file client so that a large body is limited by
                // GetFileTimeOut rather than by the API timeout.
                HttpResponseMessage responseMessage = await getFileHttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);

                if (responseMessage.IsSuccessStatusCode)
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, "データダウンロード要求成功。");
                    // Created only after a success status, so a failure status never leaves a new
                    // empty file behind; the DeleteFile call in that branch targets a file this
                    // call has not created.
                    using (var fileStream = File.Create(filePath))
                    {
                        AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, "データダウンロード開始。");
                        using (var strm = await responseMessage.Content.ReadAsStreamAsync()) // .net4.5
                        {
                            strm.CopyTo(fileStream);
                            fileStream.Flush();
                            // Reached only after the copy and flush finish; an exception during
                            // the copy skips it, and the file is removed in the catch.
                            ret = ERROR_CODE.NORMAL;
                            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, "データダウンロード完了。");
                        }
                    }
                }
                else
                {
                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("データダウンロード要求失敗。ステータスコード[{0}]", responseMessage.StatusCode));

                    string responseBodyAsText = await responseMessage.Content.ReadAsStringAsync();
                    JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                    Dictionary<string, object> jsonDic = jsonSerializer.Deserialize<Dictionary<string, object>>(responseBodyAsText);

                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, string.Format("エラーコード[{0}]", jsonDic["errorCode"].ToString()));

                    if (0 != jsonDic["errorCode"].ToString().Length)
                    {
                        AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "データダウンロード要求トークンエラー。");
                        ret = ERROR_CODE.ERROR_TOKEN;
                    }
                    // ステータスコード不正なのでファイル削除
                    AppUtil.Common.DeleteFile(filePath);
                }
            }
            catch (TaskCanceledException toe)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "データダウンロード要求タイムアウト。");
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, toe.Message);
                // 接続失敗したのでファイル削除
                AppUtil.Common.DeleteFile(filePath);
                ret = ERROR_CODE.RETRY;
            }
            catch (Exception ex)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "データダウンロード失敗。");
                // Unlike the other requests, this path logs the full exception chain, including
                // type names, stack traces and inner exceptions.
                ExceptionLog(ex);
                // 接続失敗したのでファイル削除
                AppUtil.Common.DeleteFile(filePath);
                ret = ERROR_CODE.RETRY;
            }

            AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.DEBUG, string.Format("End. ret=[{0}]", ret));
            return ret;
        }

        /// <summary>
        /// Reports whether filePath, once resolved, lies inside baseFolder. Both are turned into
        /// full paths so that ".." segments are resolved before the comparison.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string filePath)
        {
            try
            {
                // An empty or null base means the current directory.
                string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
                // The trailing separator keeps sibling folders from matching by prefix: with base
                // "C:\out", the file "C:\outside\a.zip" does not start with "C:\out\" and is
                // rejected, while "C:\out\a.zip" passes.
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseFull += Path.DirectorySeparatorChar;
                }
                string fileFull = Path.GetFullPath(filePath);
                // The comparison ignores case, matching Windows paths, where "C:\OUT\a.zip" and
                // "c:\out\a.zip" name the same file.
                return fileFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Invalid path characters or other GetFullPath failures count as outside, so the
                // caller refuses the download.
                return false;
            }
        }

        /// <summary>
        /// Writes the exception type, the message with its stack trace, the WebException status and
        /// response where present, and then repeats this for each inner exception through
        /// recursion.
        /// </summary>
        private void ExceptionLog(Exception e)
        {
            try
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, e.GetType().FullName);
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, e.Message + "\r\n" + e.StackTrace);

                // The extra details are written only for WebException; other types get just the
                // type name, message and stack.
                if (e is WebException)
                {
                    WebException we = e as WebException;

                    AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, we.Status.ToString());

                    if (we.Response != null)
                    {
                        AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, we.Response.ToString());
                    }
                    else
                    {
                        AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, "Response is null.");
                    }
                }
                // The recursion ends at the first exception with no inner exception, so a chain of
                // three exceptions produces three blocks of log lines.
                if (e.InnerException != null)
                {
                    ExceptionLog(e.InnerException);
                }
            }
            catch (Exception e2)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.ERROR, e2.ToString());
            }
        }
    }
}
