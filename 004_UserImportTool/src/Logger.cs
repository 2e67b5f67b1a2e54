/*
 * Wraps one log4net logger that the whole application writes through. The configuration file is
 * the executing assembly's path with ".config" appended. InitLogger must run before log4net uses
 * that file. UpdateLevel rewrites the root level in the file, saves it, and reconfigures, so a
 * level change persists across runs.
 */
using System;
using System.Reflection;
using System.IO;
using log4net;
using System.Xml;

namespace UserImportTool
{
    public static class Logger
    {
        private static string configPath;

        private static string ConfigPath
        {
            get
            {
                if (string.IsNullOrEmpty(configPath))
                {
                    // Computed once and cached; for example, an assembly at C:\Tools\Import.exe
                    // gives C:\Tools\Import.exe.config.
                    configPath = Assembly.GetExecutingAssembly().Location + ".config";
                }

                return configPath;
            }
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Logger));

        /// <summary>
        /// Gets the application logger
        /// </summary>
        public static ILog Log
        {
            get { return log; }
        }

        /// <summary>
        /// Inits the logger using the default configuration file
        /// </summary>
        public static void InitLogger()
        {
            InitLogger(new FileInfo(ConfigPath));
        }

        /// <summary>
        /// Inits the logger using the specified configuration file
        /// </summary>
        /// <param name="file">The configuration file</param>
        private static void InitLogger(FileInfo file)
        {
            // ConfigureAndWatch also reloads the configuration whenever the file changes on disk.
            log4net.Config.XmlConfigurator.ConfigureAndWatch(file);
        }

        public static void UpdateLevel(int level)
        {
            try
            {
                var xmlConfig = new XmlDocument();
                xmlConfig.Load(ConfigPath);
                // If no level node or value attribute is found, the dereference throws and the
                // catch runs before Save, so the file is left unchanged.
                var root = xmlConfig.SelectSingleNode(@"configuration//log4net//root//level");
                root.Attributes["value"].Value = GetLoggingLevel(level);

                xmlConfig.Save(ConfigPath);
                InitLogger();
            }
            catch (Exception exc)
            {
                // Failures are swallowed and logged only at Debug, which the current level may
                // filter out.
                Log.Debug("Error occured during changing logging level." + exc.Message);
            }
        }

        private static string GetLoggingLevel(int level)
        {
            var result = "OFF";
            // Values outside 0 to 4, such as -1 or 7, keep the default "OFF".
            switch (level)
            { 
                case(0):
                    result = "OFF";
                    break;
                case(1):
                    result = "ERROR";
                    break;
                case (2):
                    result = "WARN";
                    break;
                case (3):
                    result = "INFO";
                    break;
                case (4):
                    result = "ALL";
                    break;
            }

            return result;
        }
    }
}
