using System;
using System.Windows.Forms;
using System.Net.NetworkInformation;

namespace MiraiSeedBackGround
{
    /// <summary>
    /// Request types arrive as the first command-line argument. Type 0, also used when no argument
    /// is given, is the event-driven run, and Program shows no dialogs for it.
    /// </summary>
    static class AppUtil
    {
        /// <summary>
        /// リクエストタイプ：Monitor1でのサーバ差分情報同期処理
        /// </summary>
        public const int REQUEST_SERVER_SYNC_FROM_EVENT = 0;
        /// <summary>
        /// リクエストタイプ：初回ダウンロード
        /// </summary>
        public const int REQUEST_FIRST_DL = 1;
        /// <summary>
        /// リクエストタイプ：Monitor2からのサーバ差分情報同期処理
        /// </summary>
        public const int REQUEST_SERVER_SYNC_FROM_USER = 2;
        /// <summary>
        /// リクエストタイプ：オンラインオンライン認証未実施
        /// </summary>
        public const int REQUEST_ONLINE_AUTH_NOT_COMP = 80;
        /// <summary>
        /// リクエストタイプ：多重起動
        /// </summary>
        public const int REQUEST_MULTIPLE_START = 90;
        /// <summary>
        /// リクエストタイプ：ネットワークエラー
        /// </summary>
        public const int REQUEST_NETWORK_ERROR = 100;

        /// <summary>
        /// ログ操作モジュール
        /// </summary>
        public static AppLog Log;

        /// <summary>
        /// 設定情報管理モジュール
        /// </summary>
        public static AppConfig Config;

        /// <summary>
        /// 共通処理モジュール
        /// </summary>
        public static AppCommon Common;

        /// <summary>
        /// メッセージ管理クラス
        /// </summary>
        public static AppMessage Message;

        /// <summary>
        /// ロジックモジュール
        /// </summary>
        public static AppLogic Logic;

        /// <summary>
        /// メインフォーム
        /// </summary>
        public static MainForm AppForm;

        /// <summary>
        /// Zero ticks equals DateTime.MinValue.
        /// </summary>
        public static DateTime AvailableStartTime = new DateTime(0);

        public class ProgressInfo
        {
            public int max;
            public int value;
            /// <summary>
            /// コンストラクタ(0～整数指定)
            /// </summary>
            /// <param name="max">MAX値</param>
            /// <param name="value">現在値</param>
            public ProgressInfo(int max, int value)
            {
                this.max = max;
                this.value = value;
            }
            /// <summary>
            /// コンストラクタ(0～小数で指定)
            /// </summary>
            public ProgressInfo(int max, int value, float startRate, float maxRate)
            {
                // max must be non-zero; float division by zero does not throw, it gives a
                // non-finite rate.
                float percent = (float)value / (float)max;
                // Example: max=10, value=5, startRate=0.2, maxRate=0.5 gives 0.5*0.5+0.2 = 0.45,
                // stored as 45 of 100.
                percent = percent * maxRate + startRate;
                this.max = 100;
                this.value = (int)(percent * 100);
            }
        }
    }
}
