/*
 * Appends one timestamped line per call to a fixed log file, creating its folder and the file when
 * they are absent. Each call opens, writes and closes its own stream, so no state carries between
 * calls.
 */
using System;
using System.IO;

namespace ZenroTra
{
    public class Logger
    {
        /// <summary>
        /// A null prmMsg still writes a line, because string concatenation treats null as empty.
        /// </summary>
        public void CreateLogFile(string prmMsg)
        {
            string logPath = "";
            string hour;
            string minute;
            string second;

            string msgPrefix = null;

            // One clock read, so the three parts belong to the same moment.
            System.DateTime now = System.DateTime.Now;
            hour = System.Convert.ToString(now.Hour);
            minute = System.Convert.ToString(now.Minute);
            second = System.Convert.ToString(now.Second);

            // Padding turns a time such as 9:5:7 into 09:05:07, so every prefix has the same
            // width.
            hour = hour.PadLeft(2, '0');
            minute = minute.PadLeft(2, '0');
            second = second.PadLeft(2, '0');

            // The prefix carries only the time of day, not the date.
            msgPrefix = hour + ":" + minute + ":" + second + ":";

            //Create logs output directory
            logPath = @"C:\OBDAVIOKioskPinpad\";
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            //Create log file
            logPath = @"C:\OBDAVIOKioskPinpad\OBDAVIOKioskPinpad.log";

            //Append
            if (File.Exists(logPath))
            {
                // FileShare.ReadWrite lets other handles keep reading or writing the file while
                // this line is appended.
                FileStream fs = new FileStream(logPath, System.IO.FileMode.Append,
                                               System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);

                StreamWriter sw = new StreamWriter(fs);
                sw.WriteLine(msgPrefix + " v3.8 :" + prmMsg);
                // Closing the writer flushes the line and closes fs as well, so the next Close has
                // nothing left to do.
                sw.Close();
                fs.Close();
            }
            else
            {
                //Create
                FileStream fs = new FileStream(logPath, System.IO.FileMode.OpenOrCreate,
                                               System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);

                // The file did not exist at the check, so OpenOrCreate creates it and this line
                // becomes its first.
                StreamWriter sw = new StreamWriter(fs);
                sw.WriteLine(msgPrefix  + " v3.8 :" + prmMsg);
                sw.Close();
                fs.Close();
            }
        }
    }
}
