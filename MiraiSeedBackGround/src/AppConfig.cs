/*
 * Holds an in-memory copy of the values in Settings.Default. getAllAppConfig must run before any
 * field is read; until then the fields are null or 0. The three version and date properties write
 * through to the user settings and save on every assignment, while the other fields are plain
 * copies. SetInitUserSetting persists the defaults of user-scoped settings that have no stored
 * value yet, and it logs through AppUtil.Log.
 */
using System.Configuration;
using MiraiSeedBackGround.Properties;

namespace MiraiSeedBackGround
{
    /// <summary>
    /// 設定情報管理モジュール。アプリケーション設定(App.config)とユーザー設定(user.config)を保持する。
    /// </summary>
    class AppConfig
    {
        /// <summary>
        /// Folder paths copied from the settings, whose defaults end with a directory separator.
        /// </summary>
        public string DocDirPath;
        public string InstallDirPath;
        public string LogFilePath;
        public string LogFileName;
        public string LogFileExt;
        public int LogLevel;
        public string ULDirPath;
        public string ULTempDirPath;
        public string DLDirPath;
        public string DLTempDirPath;
        /// <summary>
        /// WebAPIサーバURL("/"で終わる)
        /// </summary>
        public string ServerURL;
        /// <summary>
        /// 接続タイムアウト(ミリ秒)
        /// </summary>
        public int ConnectTimeOut;
        /// <summary>
        /// ファイル取得タイムアウト(ミリ秒)
        /// </summary>
        public int GetFileTimeOut;
        /// <summary>
        /// Retry limits for general processing and for file downloads.
        /// </summary>
        public int MaxRetryCount;
        public int MaxRetryCountFileDownload;
        public int AllowDifferMinutes;
        /// <summary>
        /// Seconds added to the current time by AppCommon.SetWaitRetryFileDownloadSecond.
        /// </summary>
        public int FileDownloadStartIntervalSecond;
        /// <summary>
        /// オンライン認証で保存される学校コード・ログインURLランダム文字列・ハッシュ値
        /// </summary>
        public string SchoolCode;
        public string LoginURLRandomString;
        public string HashString;
        public string AplVersion;

        /// <summary>
        /// Backing fields that getAllAppConfig fills directly, so loading does not trigger a save.
        /// </summary>
        private string mModuleVersion;
        private string mKanjiVersion;
        private string mLastDLDate;

        /// <summary>
        /// モジュールバージョン(設定時にユーザー設定へ保存)
        /// </summary>
        public string ModuleVersion
        {
            get { return mModuleVersion; }
            // Every assignment saves user.config immediately, even when the value has not changed.
            set { mModuleVersion = value; Settings.Default.ModuleVersion = value; Settings.Default.Save(); }
        }

        /// <summary>
        /// 漢字バージョン(設定時にユーザー設定へ保存)
        /// </summary>
        public string KanjiVersion
        {
            get { return mKanjiVersion; }
            set { mKanjiVersion = value; Settings.Default.KanjiVersion = value; Settings.Default.Save(); }
        }

        /// <summary>
        /// 最終ダウンロード日時(設定時にユーザー設定へ保存)
        /// </summary>
        public string LastDLDate
        {
            get { return mLastDLDate; }
            set { mLastDLDate = value; Settings.Default.LastDLDate = value; Settings.Default.Save(); }
        }

        /// <summary>
        /// 全設定値の読み込み。設定ファイルが壊れている場合は ConfigurationErrorsException が発生する。
        /// </summary>
        public void getAllAppConfig()
        {
            // Settings.Default is the single shared settings instance.
            Settings settings = Settings.Default;

            DocDirPath = settings.DocDirPath;
            InstallDirPath = settings.InstallDirPath;
            LogFilePath = settings.LogFilePath;
            LogFileName = settings.LogFileName;
            LogFileExt = settings.LogFileExt;
            LogLevel = settings.LogLevel;
            ULDirPath = settings.ULDirPath;
            ULTempDirPath = settings.ULTempDirPath;
            DLDirPath = settings.DLDirPath;
            DLTempDirPath = settings.DLTempDirPath;
            ServerURL = settings.ServerURL;
            ConnectTimeOut = settings.ConnectTimeOut;
            GetFileTimeOut = settings.GetFileTimeOut;
            MaxRetryCount = settings.MaxRetryCount;
            MaxRetryCountFileDownload = settings.MaxRetryCountFileDownload;
            AllowDifferMinutes = settings.AllowDifferMinutes;
            FileDownloadStartIntervalSecond = settings.FileDownloadStartIntervalSecond;
            SchoolCode = settings.SchoolCode;
            LoginURLRandomString = settings.LoginURLRandomString;
            HashString = settings.HashString;
            AplVersion = settings.AplVersion;

            // The backing fields are assigned instead of the properties, so loading does not write
            // the values straight back through three saves.
            mModuleVersion = settings.ModuleVersion;
            mKanjiVersion = settings.KanjiVersion;
            mLastDLDate = settings.LastDLDate;
        }

        /// <summary>
        /// ユーザー設定を保持していない場合(初回起動時・user.config 削除後)、初期値をユーザー設定へ書き込む。
        /// </summary>
        public void SetInitUserSetting()
        {
            Settings settings = Settings.Default;
            bool init = false;

            // Only user-scoped values that still come from their defaults are handled, because
            // application-scoped values are read-only and are never saved.
            foreach (SettingsPropertyValue value in settings.PropertyValues)
            {
                if (value.UsingDefaultValue && value.Property.Attributes.Contains(typeof(UserScopedSettingAttribute)))
                {
                    // 初期値を設定し直して保存対象にする
                    value.PropertyValue = value.PropertyValue;
                    init = true;
                }
            }

            // The save happens only when something changed, so ordinary startups do not rewrite
            // the file.
            if (init)
            {
                AppUtil.Log.WritelLog(AppLog.LOG_LEVEL.INFO, "ユーザー設定初期値書き込み");
                settings.Save();
            }
        }
    }
}
