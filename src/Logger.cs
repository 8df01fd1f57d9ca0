/*
 * Writes a caller's message through log4net with a DLL version prefix, first loading the logging
 * setup from a fixed config file if none is loaded yet, and making sure the log folder exists. The
 * message lands wherever the configured appenders send it.
 */
using System;
using log4net;
using System.IO;
using log4net.Config;
namespace ZenroTra
{
    public class Logger
    {
        public void CreateLogFile(string prmMsg)
        {
            // The dated log file is the app.config's appender, configured once per process as
            // the Verifone constructor does.
            if (!LogManager.GetRepository().Configured)
                XmlConfigurator.Configure(new FileInfo("C:" + Path.DirectorySeparatorChar + "OBDAVIO" + Path.DirectorySeparatorChar + "Verifone_Setup_V4.8" + Path.DirectorySeparatorChar + "app.config"));
            // The logger is named after this class's full type name, so the config's matching
            // logger or root entry decides where Info output goes.
            ILog logger = LogManager.GetLogger(typeof(Logger));
           
            string dateStr;
            string monthStr;
            string yearStr;
            string logPath = "";
            string todaysDate = DateTime.Now.ToString("yyyy/MM/dd");
            // The format puts year at 0–3, month at 5–6 and day at 8–9, so logFileDate reads day,
            // month, year as eight digits.
            monthStr = todaysDate.Substring(5,2);
            dateStr = todaysDate.Substring(8, 2);
            yearStr = todaysDate.Substring(0, 4);
            string logFileDate = dateStr + monthStr + yearStr;
         
            string version = "4.8";
         
                logPath = "C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "Dll_Logs" + Path.DirectorySeparatorChar;
                if (!Directory.Exists(logPath))
                {
                    // Also creates the OBDAVIOKioskPinpad parent folder when it is absent.
                    Directory.CreateDirectory(logPath);
                }
                // This file path is only tested for existence here; log4net does the writing.
                logPath = "C:" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad" + Path.DirectorySeparatorChar + "Dll_Logs" + Path.DirectorySeparatorChar + "OBDAVIOKioskPinpad_" + logFileDate + ".log";
                if (File.Exists(logPath))
                {
                    logger.Info( ": DLL V." + version + ":" + prmMsg);
                }
                else
                {
                    logger.Info( ": DLL V." + version + ":" + prmMsg);
                }
            }
        }
    }
