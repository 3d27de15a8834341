/*
 * Exposes the running assembly's version and metadata attributes as strings through one lazily
 * created shared instance. Each property reads its attribute again by reflection on every access.
 * When the attribute or version is absent, the property yields an empty string.
 */
using System;
using System.Reflection;

namespace PrileNia
{
    public class SoftVersionInfo
    {
        private static SoftVersionInfo? instance = null;
        public static SoftVersionInfo Instance
        {
            get
            {
                if (instance == null) instance = new SoftVersionInfo();
                return instance;
            }
        }

        public string Version => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        public string FileVersion => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "";
        public string AssemblyVersion
        {
            get
            {
                // This value comes from the assembly name rather than from an attribute, so it can
                // differ from FileVersion and Version.
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version?.ToString() ?? "";
            }
        }

        public string Company => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "";

        public string Product => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "";

        public string Copyright => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

        public string Description => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "";

        /// <summary>
        /// For Product "Tool" and Version "1.2.0" this gives "Tool_1.2.0". With both attributes
        /// missing it is just "_".
        /// </summary>
        public string Title => $"{Product}_{Version}";
    }
}
