using System;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    public class AlranorConfigurationDao : IAlranorConfigurationDao
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(MethodInfo.GetCurrentMethod()?.DeclaringType);
        private readonly string _configFile;


        public AlranorConfigurationDao(string configFile)
        {
            _configFile = configFile;
        }

        public AlranorConfiguration Get()
        {
            if (File.Exists(_configFile))
            {
                try
                {
                    return XmlDataClass.FromXmlFile<AlranorConfiguration>(_configFile);
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Configuration Error");
                    return new AlranorConfiguration
                    {
                        IsEnabled = false,
                        Interval = 10
                    };
                }
            }
            else
            {
                return new AlranorConfiguration()
                {
                    IsEnabled = false,
                    Interval = 10
                };
            }
        }

        public void Save(AlranorConfiguration alranorConfiguration)
        {
            XmlDataClass.ToXmlFile(alranorConfiguration, _configFile);
        }
    }
}
