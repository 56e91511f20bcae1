using System;
using System.IO;
using log4net;
using log4net.Config;

namespace BelviLix.Plugins.Common
{
    public class BasePluginApplication
    {
        private readonly ILog log;

        public BasePluginApplication(string pluginName, string loggingConfigurationFile)
        {
            PluginName = pluginName;
            if (File.Exists(loggingConfigurationFile))
            {
                XmlConfigurator.Configure(new FileInfo(loggingConfigurationFile));
            }

            log = LogManager.GetLogger(GetType());
        }

        public string PluginName { get; }

        public void LogInfo(string message)
        {
            log.Info(message);
        }

        public void WriteLogComment(Exception exception, string tag)
        {
            log.Error(tag, exception);
        }
    }
}
