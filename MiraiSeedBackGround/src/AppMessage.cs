using System.Collections.Generic;
using System.Resources;
using System.IO;
using System.Collections;

namespace MiraiSeedBackGround
{
    /// <summary>
    /// Messages are loaded once from MessageResources.resx into a static dictionary, so every
    /// instance shares the same table.
    /// </summary>
    class AppMessage
    {
        /// <summary>
        /// メッセージキー 認証エラー
        /// </summary>
        public const string MSG_KEY_AUTH_ERROR = "AUTH_ERROR";
        /// <summary>
        /// メッセージキー データダウンロードエラー
        /// </summary>
        public const string MSG_KEY_DATA_DOWNLOAD_ERROR = "DATA_DOWNLOAD_ERROR";
        /// <summary>
        /// メッセージキー データダウンロード開始
        /// </summary>
        public const string MSG_KEY_DATA_DOWNLOAD_START = "DATA_DOWNLOAD_START";
        /// <summary>
        /// メッセージキー データダウンロード成功
        /// </summary>
        public const string MSG_KEY_DATA_DOWNLOAD_SUCCESS = "DATA_DOWNLOAD_SUCCESS";
        /// <summary>
        /// メッセージキー データアップロードエラー
        /// </summary>
        public const string MSG_KEY_DATA_UPLOAD_ERROR = "DATA_UPLOAD_ERROR";
        /// <summary>
        /// メッセージキー データアップロード開始
        /// </summary>
        public const string MSG_KEY_DATA_UPLOAD_START = "DATA_UPLOAD_START";
        /// <summary>
        /// メッセージキー データアップロード成功
        /// </summary>
        public const string MSG_KEY_DATA_UPLOAD_SUCCESS = "DATA_UPLOAD_SUCCESS";
        /// <summary>
        /// メッセージキー サーバと時間に差
        /// </summary>
        public const string MSG_KEY_DIFFER_SERVER_TIME = "DIFFER_SERVER_TIME";
        /// <summary>
        /// メッセージキー 致命的なエラー
        /// </summary>
        public const string MSG_KEY_FATAL_ERROR = "FATAL_ERROR";
        /// <summary>
        /// メッセージキー 複数起動
        /// </summary>
        public const string MSG_KEY_MULTIPLE_START = "MULTIPLE_START";
        /// <summary>
        /// メッセージキー オンライン認証未実施
        /// </summary>
        public const string MSG_KEY_ONLINE_AUTH_NOT_COMP = "ONLINE_AUTH_NOT_COMP";
        /// <summary>
        /// メッセージキー タイムアウト(InfoSeedへの)
        /// </summary>
        public const string MSG_KEY_TIME_OUT = "TIME_OUT";
        /// <summary>
        /// ユーザーデータダウンロードエラー
        /// </summary>
        public const string MSG_KEY_USER_DATA_DOWNLOAD_ERROR = "USER_DATA_DOWNLOAD_ERROR";
        /// <summary>
        /// ユーザーデータダウンロード開始
        /// </summary>
        public const string MSG_KEY_USER_DATA_DOWNLOAD_START = "USER_DATA_DOWNLOAD_START";
        /// <summary>
        /// ユーザーデータダウンロード成功
        /// </summary>
        public const string MSG_KEY_USER_DATA_DOWNLOAD_SUCCESS = "USER_DATA_DOWNLOAD_SUCCESS";
        /// <summary>
        /// ネットワークエラー
        /// </summary>
        public const string MSG_KEY_NETWORK_ERROR = "NETWORK_ERROR";
        /// <summary>
        /// エラー
        /// </summary>
        public const string MSG_KEY_ERROR_TITLE = "ERROR_TITLE";
        /// <summary>
        /// ディスク空き容量不足エラー
        /// </summary>
        public const string MSG_KEY_DISCSPACE_SHORTAGE = "DISCSPACE_SHORTAGE";

        /// <summary>
        /// Key:メッセージ識別キー
        /// Value:表示メッセージ
        /// </summary>
        static private Dictionary<string, string> mMessage = new Dictionary<string, string>();

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so this constructor must run only once per
        /// process; a second call fails on the first key.
        /// </summary>
        public AppMessage(string installPath)
        {
            using (ResXResourceReader rsxr = new ResXResourceReader(Path.Combine(installPath, "MessageResources.resx")))
            {
                foreach (DictionaryEntry d in rsxr)
                {
                    // Both key and value are stored as strings, so a null resource value throws
                    // here.
                    mMessage.Add(d.Key.ToString(), d.Value.ToString());
                }
            }
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException for a key absent from the resx; no fallback text
        /// is returned.
        /// </summary>
        public string GetMessage(string key)
        {
            return mMessage[key];
        }

    }
}
