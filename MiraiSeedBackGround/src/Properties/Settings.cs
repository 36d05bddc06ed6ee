//------------------------------------------------------------------------------
// 設定クラス。アプリケーション設定の既定値は App.config、ユーザー設定は user.config に保存される。
//------------------------------------------------------------------------------

namespace MiraiSeedBackGround.Properties
{
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// The single instance is wrapped by Synchronized so that access to it from several threads
        /// is serialised; AppConfig reads and writes through Default.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// The same instance is always returned.
        /// </summary>
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Application-scoped: there is no setter, the value comes from App.config or from this
        /// default, and Save never writes it.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"C:\ProgramData\MiraiSeed\background\")]
        public string DocDirPath
        {
            get
            {
                // The string key must match the property name, and the result is cast back to the
                // declared type.
                return ((string)(this["DocDirPath"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"C:\Program Files\MiraiSeed\background\")]
        public string InstallDirPath
        {
            get
            {
                return ((string)(this["InstallDirPath"]));
            }
        }

        /// <summary>
        /// AppLog uses this folder and creates it on every write if it is missing.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"C:\ProgramData\MiraiSeed\background\log\")]
        public string LogFilePath
        {
            get
            {
                return ((string)(this["LogFilePath"]));
            }
        }

        /// <summary>
        /// Combined by AppLog with LogFileExt as name.ext.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"MiraiSeedBackGround")]
        public string LogFileName
        {
            get
            {
                return ((string)(this["LogFileName"]));
            }
        }

        /// <summary>
        /// Given without a dot; AppLog also accepts one.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"log")]
        public string LogFileExt
        {
            get
            {
                return ((string)(this["LogFileExt"]));
            }
        }

        /// <summary>
        /// 1 corresponds to INFO in AppLog.LOG_LEVEL.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"1")]
        public int LogLevel
        {
            get
            {
                return ((int)(this["LogLevel"]));
            }
        }

        /// <summary>
        /// The upload and download defaults end with a separator; AppCommon trims trailing
        /// separators wherever it needs a folder's last name.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"C:\ProgramData\MiraiSeed\upload\")]
        public string ULDirPath
        {
            get
            {
                return ((string)(this["ULDirPath"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"C:\ProgramData\MiraiSeed\upload_temp\")]
        public string ULTempDirPath
        {
            get
            {
                return ((string)(this["ULTempDirPath"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"C:\ProgramData\MiraiSeed\download\")]
        public string DLDirPath
        {
            get
            {
                return ((string)(this["DLDirPath"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"C:\ProgramData\MiraiSeed\download_temp\")]
        public string DLTempDirPath
        {
            get
            {
                return ((string)(this["DLTempDirPath"]));
            }
        }

        /// <summary>
        /// The default ends with "/", as AppConfig expects of this value.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"https://localhost/api/")]
        public string ServerURL
        {
            get
            {
                return ((string)(this["ServerURL"]));
            }
        }

        /// <summary>
        /// 30000 ms, i.e. 30 seconds.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"30000")]
        public int ConnectTimeOut
        {
            get
            {
                return ((int)(this["ConnectTimeOut"]));
            }
        }

        /// <summary>
        /// 300000 ms, i.e. 5 minutes.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"300000")]
        public int GetFileTimeOut
        {
            get
            {
                return ((int)(this["GetFileTimeOut"]));
            }
        }

        /// <summary>
        /// The default allows 3 retries.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"3")]
        public int MaxRetryCount
        {
            get
            {
                return ((int)(this["MaxRetryCount"]));
            }
        }

        /// <summary>
        /// The default allows 3 retries.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"3")]
        public int MaxRetryCountFileDownload
        {
            get
            {
                return ((int)(this["MaxRetryCountFileDownload"]));
            }
        }

        /// <summary>
        /// The default is 5, in minutes.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"5")]
        public int AllowDifferMinutes
        {
            get
            {
                return ((int)(this["AllowDifferMinutes"]));
            }
        }

        /// <summary>
        /// The default of 5 seconds delays a download retry by at least 5 seconds.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"5")]
        public int FileDownloadStartIntervalSecond
        {
            get
            {
                return ((int)(this["FileDownloadStartIntervalSecond"]));
            }
        }

        /// <summary>
        /// Defaults to empty, so AppCommon.CompleteOnlineAuth returns false until this value and
        /// the next two are all filled.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"")]
        public string SchoolCode
        {
            get
            {
                return ((string)(this["SchoolCode"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"")]
        public string LoginURLRandomString
        {
            get
            {
                return ((string)(this["LoginURLRandomString"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"")]
        public string HashString
        {
            get
            {
                return ((string)(this["HashString"]));
            }
        }

        /// <summary>
        /// Read-only here like the other application-scoped values.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"1.0.0")]
        public string AplVersion
        {
            get
            {
                return ((string)(this["AplVersion"]));
            }
        }

        /// <summary>
        /// User-scoped: writable at run time and stored in user.config. Its empty default is what
        /// SetInitUserSetting persists on first start.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ModuleVersion
        {
            get
            {
                return ((string)(this["ModuleVersion"]));
            }
            // The setter only changes the in-memory value; the AppConfig property calls Save
            // afterwards.
            set
            {
                this["ModuleVersion"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string KanjiVersion
        {
            get
            {
                return ((string)(this["KanjiVersion"]));
            }
            // Not saved by itself; AppConfig.KanjiVersion saves after assigning it.
            set
            {
                this["KanjiVersion"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastDLDate
        {
            get
            {
                return ((string)(this["LastDLDate"]));
            }
            // Not saved by itself; AppConfig.LastDLDate saves after assigning it.
            set
            {
                this["LastDLDate"] = value;
            }
        }
    }
}
