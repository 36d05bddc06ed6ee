/*
 * Writes one tab-separated line per call to a single file and drops calls below the minimum level
 * given to the constructor. A per-instance lock serialises writes, so calls from thread-pool tasks
 * and from the UI thread do not collide on the file. The folder is created on each write, and any
 * failure while writing is swallowed, so logging never throws to its callers.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace MiraiSeedBackGround
{
    /// <summary>
    /// ログ出力モジュール。設定されたレベル以上のログを1行ずつファイルへ追記する。
    /// </summary>
    class AppLog
    {
        /// <summary>
        /// ログレベル(設定ファイルの LogLevel の数値と対応)
        /// </summary>
        public enum LOG_LEVEL
        {
            /// <summary>
            /// The values run 0 to 3 in this order and are compared numerically; a minimum of INFO
            /// (1) drops DEBUG and keeps INFO, WARN and ERROR.
            /// </summary>
            DEBUG = 0,
            INFO,
            WARN,
            ERROR,
        }

        /// <summary>
        /// Kept so that the folder can be created again on every write.
        /// </summary>
        private readonly string mLogFilePath;
        private readonly string mLogFile;
        private readonly LOG_LEVEL mLevel;
        /// <summary>
        /// The lock covers only this instance, not other processes writing the same file.
        /// </summary>
        private readonly object mLock = new object();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="logFilePath">ログフォルダ</param>
        /// <param name="logFileName">ログファイル名</param>
        /// <param name="logFileExt">ログファイル拡張子</param>
        /// <param name="level">出力するログレベル</param>
        public AppLog(string logFilePath, string logFileName, string logFileExt, LOG_LEVEL level)
        {
            mLogFilePath = logFilePath;
            // A leading dot is trimmed, so the extensions "log" and ".log" both give name.log.
            mLogFile = Path.Combine(logFilePath, logFileName + "." + logFileExt.TrimStart('.'));
            mLevel = level;
        }

        /// <summary>
        /// ログ書き込み。書き込みに失敗しても呼び出し元へ例外は返さない。
        /// </summary>
        /// <param name="level">ログレベル</param>
        /// <param name="message">メッセージ</param>
        /// <param name="caller">呼び出し元メソッド名(コンパイラが設定)</param>
        public void WritelLog(LOG_LEVEL level, string message, [CallerMemberName] string caller = "")
        {
            // Filtered calls return before the line is formatted.
            if (level < mLevel)
            {
                return;
            }

            try
            {
                // Fields: a timestamp with milliseconds, the level name in brackets (e.g. [INFO]),
                // the calling member name, and the message.
                string line = string.Format("{0:yyyy/MM/dd HH:mm:ss.fff}\t[{1}]\t{2}\t{3}", DateTime.Now, level, caller, message);
                lock (mLock)
                {
                    Directory.CreateDirectory(mLogFilePath);
                    // AppendAllText creates the file if needed and opens and closes it on every
                    // call.
                    File.AppendAllText(mLogFile, line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // ログ出力失敗は処理に影響させない
            }
        }
    }
}
