using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;

namespace Dorrevio.Net.Utility
{
    public static class DorrevioLog
    {
        public static void InitLog(string path)
        {
            XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()), new FileInfo(path));
        }

        public static void InitConsole(Level level)
        {
            foreach (var appender in LogManager.GetRepository(Assembly.GetEntryAssembly())
                         .GetAppenders().OfType<ConsoleAppender>())
                appender.Threshold = level;
        }
    }
}
