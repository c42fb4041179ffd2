/*
 * Gathers a description of the machine, the running application and this library each time it is
 * constructed, and exposes it as JSON objects named osInfo, appInfo, libInfo and windowInfo. The
 * constructor reads the OS and processor count from Environment. It takes app version and build
 * details from the entry assembly's attributes, and the library's name, version and framework from
 * its own assembly. It guesses the app type from the loaded assemblies. Null properties are left
 * out of the JSON, so windowInfo, which the constructor never sets, is omitted until it is
 * assigned.
 */
namespace JalvaRo
{
    using System;
    using Model;
    using System.Reflection;
    using System.Runtime.Versioning;
    using Newtonsoft.Json;

    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class DesktopContext
    {
        [JsonProperty(PropertyName = "osInfo")]
        public OSInfo OSInfo { get; }

        [JsonProperty(PropertyName = "appInfo")]
        public AppInfo AppInfo { get; }

        [JsonProperty(PropertyName = "libInfo")]
        public LibraryInfo LibraryInfo { get; }

        [JsonProperty(PropertyName = "windowInfo")]
        public WindowInfo WindowInfo { get; internal set; }

        public DesktopContext()
        {
            String appIdentifier = null;
            String appBuildDetails = null;
            String appVersion = null;
            String frameworkType = null;
            AppType appType = AppType.Other;
            String osName = null;
            String osVersion = null;
            String osServicePack = null;


            // Library details come from the assembly that contains this class, not from the
            // application.
            Assembly libraryAssembly = GetType().Assembly;
            AssemblyName name = libraryAssembly.GetName();
            string libName = name.Name;
            string libVersion = name.Version.ToString();
            TargetFrameworkAttribute libFrameworkInfo = (TargetFrameworkAttribute)libraryAssembly.GetCustomAttribute(typeof(TargetFrameworkAttribute));
            string libFramework = libFrameworkInfo?.FrameworkDisplayName;

            int processorCount = Environment.ProcessorCount;

            osName = Environment.OSVersion.Platform.ToString();
            osVersion = Environment.OSVersion.Version.ToString();
            osServicePack = Environment.OSVersion.ServicePack;

            // GetEntryAssembly can return null; then the app identifier, version, framework and
            // build details all stay null.
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            if (null != entryAssembly)
            {
                appIdentifier = entryAssembly.GetName().Name;
            }
            if (null != entryAssembly)
            {
                AssemblyConfigurationAttribute configurationAttribute = entryAssembly.GetCustomAttribute<AssemblyConfigurationAttribute>();
                appBuildDetails = configurationAttribute?.Configuration;
                TargetFrameworkAttribute frameworkInfo = entryAssembly.GetCustomAttribute<TargetFrameworkAttribute>();
                frameworkType = frameworkInfo?.FrameworkName;

                var versionAttribute = entryAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                appVersion = versionAttribute?.InformationalVersion;
                // The version falls back in order: informational version, then file version, then
                // the entry assembly's own version number.
                if (string.IsNullOrEmpty(appVersion))
                {
                    var infoVersion = entryAssembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
                    appVersion = infoVersion?.Version;
                }
            }

            if (null != entryAssembly && string.IsNullOrEmpty(appVersion))
            {
                appVersion = entryAssembly.GetName().Version.ToString();
            }

            String windowsFormTest = "System.Windows.Forms.Form";
            String metroTest = "System.Windows.Controls.Page";

            // Only assemblies already loaded are searched, and the first one defining either type
            // decides; within each assembly the Forms type is checked before the Page type.
            foreach (var refer in AppDomain.CurrentDomain.GetAssemblies())
            {
                var winType = refer.GetType(windowsFormTest);
                if (null != winType)
                {
                    appType = AppType.WIN_FORM;
                    break;
                }

                var metroType = refer.GetType(metroTest);
                if (null != metroType)
                {
                    appType = AppType.METRO;
                    break;
                }
            }

            // With no match, the app is reported as a console app.
            if (appType == AppType.Other)
            {
                try
                {
                    appType = AppType.CONSOLE;
                }
                catch (Exception ex) 
                {
                    Logger.Error("AppType Error: " + ex.Message);
                }
            }

            // IntPtr.Size is 8 in a 64-bit process, so this flag reflects the bitness of the
            // process rather than of the OS.
            OSInfo = new OSInfo(osName, osVersion, osServicePack, processorCount, IntPtr.Size == 8);
            AppInfo = new AppInfo(appIdentifier, appVersion, appType, frameworkType, appBuildDetails);
            LibraryInfo = new LibraryInfo(libName, libVersion, libFramework);
        }
    }
}
