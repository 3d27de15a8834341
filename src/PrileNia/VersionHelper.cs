/*
 * Holds the app's current and newly offered software and firmware version strings on one shared
 * instance, and compares dotted version numbers part by part. CheckNewVersion runs
 * GetNewVersionInfo on a thread-pool thread and returns its result. The static helpers read the
 * shared instance, so the New and Current values should be set before IsFirmwareNew or
 * isSoftwareNew is called. The setters raise PropertyChanged, so bound views update when a value
 * changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace PrileNia
{
    public partial class VersionHelper : INotifyPropertyChanged
    {
        public static VersionHelper _instance;

        // 静态单例实例
        public static VersionHelper Instance
        {
            get
            {
                // The instance is created on the first read and then reused, so every caller and
                // binding shares the same version values.
                return _instance ??= new VersionHelper();
            }
        }

        /// <summary>
        /// 当前软件版本号
        /// </summary>
        public string CurrentSoftVersion
        {
            get 
            {
                // This is read from SoftVersionInfo on every get and raises no change notification
                // of its own.
                return SoftVersionInfo.Instance.Version;
            }
        }
        private string currentFirmVersion = "";
        
        /// <summary>
        /// 当前固件版本号
        /// </summary>
        public string CurrentFirmVersion
        {
            get { return currentFirmVersion; }
            set
            {
                // Assigning the same string again raises no event, so listeners are notified only
                // on a real change.
                if (currentFirmVersion != value)
                {
                    currentFirmVersion = value;
                    OnPropertyChanged();  // 自动使用属性名
                }
            }
        }
        
        /// <summary>
        /// 公用软件字段
        /// </summary>
        public string NewSoftVersion
        {
            get { return newSoftVersion; }
            set
            {
                if (newSoftVersion != value)
                {
                    newSoftVersion = value;
                    OnPropertyChanged();  // 自动使用属性名
                }
            }
        }
        private string newSoftVersion = "";
        
        /// <summary>
        /// 公用固件字段
        /// </summary>
        public string NewFirmVersion
        {
            get { return newFirmVersion; }
            set
            {
                if (newFirmVersion != value)
                {
                    newFirmVersion = value;
                    OnPropertyChanged();  // 自动使用属性名
                }
            }
        }
        private string newFirmVersion = "";

        /// <summary>The page that offers the new software, from the version information.</summary>
        public string NewURL { get; private set; } = "";

        // 1. 版本查询
        /// <summary>
        /// 检查新版本
        /// </summary>
        public async Task<bool> CheckNewVersion()
        {
            // Task.Run keeps GetNewVersionInfo off the calling thread, and the await passes its
            // bool result back to the caller.
            return await Task.Run(GetNewVersionInfo);
        }

        #region 静态方法

        /// <summary>
        /// 比较两个版本号
        /// </summary>
        /// <param name="version1">版本1</param>
        /// <param name="version2">版本2</param>
        /// <returns>当version1 > version2返回1，version1 < version2返回-1，相等返回0</returns>
        public static int Compare(string version1, string version2)
        {
            // A null or empty argument is replaced by the version_0 resource string before
            // splitting, so Split is never called on null.
            if (string.IsNullOrEmpty(version1))
            {
                version1 = PrileNia.Resources.Langs.version_0;
            }
            if (string.IsNullOrEmpty(version2))
            {
                version2 = PrileNia.Resources.Langs.version_0;
            }
            
            var parts1 = version1.Split('.');
            var parts2 = version2.Split('.');
            
            // When one version has fewer parts, each missing part counts as 0, so "1.0" and "1"
            // compare equal.
            var maxLength = Math.Max(parts1.Length, parts2.Length);
            
            for (int i = 0; i < maxLength; i++)
            {
                // Each part is compared as an integer, not as text: "1.2" against "1.10" compares
                // 2 with 10 and returns -1. A part that does not parse, such as "2b", counts as 0.
                var v1 = i < parts1.Length && int.TryParse(parts1[i], out var n1) ? n1 : 0;
                var v2 = i < parts2.Length && int.TryParse(parts2[i], out var n2) ? n2 : 0;
                
                if (v1 < v2) return -1;
                if (v1 > v2) return 1;
            }
            
            return 0;
        }
        
        /// <summary>
        /// 检查版本是否足够（当前版本是否大于等于最低版本）
        /// </summary>
        /// <param name="currentVersion">当前版本</param>
        /// <param name="minVersion">最低版本</param>
        /// <returns>当前版本大于等于最低版本返回true，否则返回false</returns>
        public static bool IsVersionSufficient(string currentVersion, string minVersion)
        {
            return Compare(currentVersion, minVersion) >= 0;
        }

        /// <summary>
        /// 判断固件是否为新版本
        /// </summary>
        /// <returns></returns>
        public static bool IsFirmwareNew()
        {
            // Returns true only when the offered firmware is strictly higher than the current one,
            // so an equal version gives false.
            return Compare(Instance.NewFirmVersion, Instance.CurrentFirmVersion) > 0;
        }

        public static bool isSoftwareNew()
        {
            return Compare(Instance.NewSoftVersion, Instance.CurrentSoftVersion) > 0;
        }
        #endregion

        #region 属性更新通知
        // 声明事件成员
        public event PropertyChangedEventHandler PropertyChanged;

        // 保护方法用于触发事件
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // CallerMemberName fills in the calling property's name, so each setter reports its
            // own property.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
