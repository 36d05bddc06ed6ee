// WMI (System.Management) の置き換え。Windows 以外でのビルドで使う。
// WMI は Windows のサービスで、Mono の System.Management は Win32_OperatingSystem の取得で
// NotImplementedException となるため、WebApiCtrl が呼ぶメンバーだけをこのマシンの情報で返す。
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// WMI クラス。Win32_OperatingSystem のみ扱う。
    /// </summary>
    public class ManagementClass : IDisposable
    {
        private readonly string mPath;

        public ManagementClass(string path)
        {
            mPath = path;
        }

        /// <summary>
        /// インスタンス一覧。Win32_OperatingSystem はこのマシンの OS 1件(Caption, Version)。
        /// </summary>
        public ManagementObjectCollection GetInstances()
        {
            // In this stub, any class path other than Win32_OperatingSystem gives an empty
            // collection, unlike WMI, which throws ManagementException for a class it does not
            // know.
            if (mPath != "Win32_OperatingSystem")
            {
                return new ManagementObjectCollection(new ManagementObject[0]);
            }

            Dictionary<string, object> properties = new Dictionary<string, object>();
            properties["Caption"] = GetOsCaption();
            properties["Version"] = Environment.OSVersion.Version.ToString();
            return new ManagementObjectCollection(new ManagementObject[] { new ManagementObject(properties) });
        }

        /// <summary>
        /// /etc/os-release の PRETTY_NAME。読めない場合は Environment.OSVersion。
        /// </summary>
        private static string GetOsCaption()
        {
            const string osRelease = "/etc/os-release";
            if (File.Exists(osRelease))
            {
                string line = File.ReadLines(osRelease).FirstOrDefault(l => l.StartsWith("PRETTY_NAME="));
                if (line != null)
                {
                    return line.Substring("PRETTY_NAME=".Length).Trim('"');
                }
            }
            return Environment.OSVersion.VersionString;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// GetInstances の結果。列挙と Dispose のみ。
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly ManagementObject[] mObjects;

        internal ManagementObjectCollection(ManagementObject[] objects)
        {
            mObjects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return mObjects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// WMI オブジェクト。プロパティ名で値を返す。
    /// </summary>
    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> mProperties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            mProperties = properties;
        }

        public object this[string propertyName]
        {
            // In this stub, an unknown property name throws KeyNotFoundException, while the
            // System.Management indexer throws ManagementException.
            get { return mProperties[propertyName]; }
        }

        public void Dispose()
        {
        }
    }
}
