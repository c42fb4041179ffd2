/*
 * Application, library, operating system and window details that BaseAction.SetContext attaches to
 * an event, where they serialize as appInfo, libInfo, osInfo and windowInfo. Each class takes
 * every value through one internal constructor and exposes only get-only properties. Because of
 * this, instances are built inside the library, and Newtonsoft can fill them only through that
 * constructor.
 */
using System;
using Newtonsoft.Json;

namespace JalvaRo.Model
{
    /// <summary>
    /// AppInfo, LibraryInfo, OSInfo and WindowInfo are immutable once built. JsonConstructor lets
    /// Newtonsoft fill them through the constructor, and null fields are omitted.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class AppInfo
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; }

        [JsonProperty(PropertyName = "framework")]
        public string Framework { get; }
        [JsonProperty(PropertyName = "configuration")]
        public string Configuration { get;  }

        /// <summary>
        /// The initializer and the constructor's default parameter both give AppType.Other, so an
        /// AppInfo built without a type still reports Other.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public AppType Type { get; } = AppType.Other;

        /// <summary>
        /// Every parameter is optional, so new AppInfo() gives all-null strings that are left out
        /// of the JSON, plus type Other.
        /// </summary>
        [JsonConstructor]
        internal AppInfo(string name = null, string version = null, AppType type = AppType.Other, string framework = null, string configuration = null)
        {
            this.Name = name;
            this.Version = version;
            this.Type = type;
            this.Framework = framework;
            this.Configuration = configuration;
        }
    }

    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class LibraryInfo
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; }
        
        [JsonProperty(PropertyName = "version")]
        public string Version { get; }

        [JsonProperty(PropertyName = "framework")]
        public string Framework { get; }

        [JsonConstructor]
        internal LibraryInfo(string name = null, string version = null, string framework = null)
        {
            this.Name = name;
            this.Version = version;
            this.Framework = framework;
        }
    }

    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class OSInfo
    {
        [JsonProperty(PropertyName = "platform")]
        public string Platform { get; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; }

        [JsonProperty(PropertyName = "servicePack")]
        public string ServicePack { get; }

        [JsonProperty(PropertyName = "processorCount")]
        public int Processors { get; }

        [JsonProperty(PropertyName = "bit64")]
        public bool Bit64 { get; }

        /// <summary>
        /// Processors and Bit64 are value types, so 0 and false are always written. Only nulls are
        /// omitted.
        /// </summary>
        [JsonConstructor]
        internal OSInfo(string platform = null, string version = null, string servicePack = null, int processorsCount = 0, bool bit64 = false)
        {
            this.Platform = platform;
            this.Version = version;
            this.ServicePack = servicePack;
            this.Processors = processorsCount;
            this.Bit64 = bit64;
        }
    }

    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class WindowInfo
    {
        /// <summary>
        /// Width and Height are value types, so both are always written, even as 0.
        /// </summary>
        [JsonProperty(PropertyName = "width")]
        public int Width { get; }

        [JsonProperty(PropertyName = "height")]
        public int Height { get; }

        /// <summary>
        /// Negative sizes are clamped to 0.
        /// </summary>
        [JsonConstructor]
        internal WindowInfo(int width, int height)
        {
            // The clamp also runs when WindowInfo is read from JSON, because JsonConstructor
            // routes deserialization through here. For example, a width of -5 becomes 0.
            if(width < 0)
                width = 0; 
            if(height < 0)
                height = 0;

            this.Width = width;
            this.Height = height;
        }
    }
}
