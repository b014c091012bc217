// Stand-in for the maker's utility library (PELDEBEX.Utils): logging, XML and JSON files, string
// comparison and safe disk operations, with only the members this module calls.
using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace PELDEBEX.Utils.Common
{
    public static class AppLogger
    {
        private static readonly ILoggerFactory Factory = LoggerFactory.Create(builder => builder.AddConsole().SetMinimumLevel(LogLevel.Debug));

        static AppLogger()
        {
            // The console logger writes from a queue; disposing it at exit flushes what is left.
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => Factory.Dispose();
        }

        public static ILogger CreateLogger(Type type) => Factory.CreateLogger(type?.FullName ?? "PELDEBEX");
    }

    public static class XmlDataClass
    {
        public static T FromXmlFile<T>(string file)
        {
            using var stream = File.OpenRead(file);
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        public static void ToXmlFile<T>(T data, string file)
        {
            using var stream = File.Create(file);
            new XmlSerializer(typeof(T)).Serialize(stream, data);
        }
    }

    public static class StringUtils
    {
        /// <summary>
        /// Equal under the invariant culture, ignoring case; two nulls are equal.
        /// </summary>
        public static bool EqualsInvariant(this string a, string b) => string.Equals(a, b, StringComparison.InvariantCultureIgnoreCase);
    }

    public static class Disk
    {
        /// <summary>
        /// Deletes the file when it can; returns whether it is gone.
        /// </summary>
        public static bool SafeDelete(string file)
        {
            try
            {
                File.Delete(file);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void SafeCreateDirectory(string directory)
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }
}

namespace PELDEBEX.Utils.Json
{
    public static class JsonUtils
    {
        public static T FromJsonFile<T>(string file) => JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
    }
}
