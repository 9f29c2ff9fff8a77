/*
 * Appends timestamped lines to hourly log files in a DebugLog folder under the working directory
 * and echoes them to the console. Instance returns one lazily created shared object, whose
 * constructor creates the folder. Write(string) names files by hour plus the SetLogName value,
 * while Write(int, string) uses per-port files. Write errors go to the console and are swallowed.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace BKScope
{
    class Logger
    {
        private static Logger _instance = null;
        private static readonly object padlock = new object();

        private String logDir;
        private String logName;

        public static Logger Instance
        {
            get
            {
                // Locking makes the null check and the creation atomic, so concurrent first
                // callers get the same object.
                lock (padlock)
                {
                    if (_instance == null)
                    {
                        _instance = new Logger();
                    }
                    return _instance;
                }
            }
        }

        public Logger()
        {
            logDir = Environment.CurrentDirectory + "\\DebugLog";
            CreateDirectory(logDir);
        }

        private void CreateDirectory(string dir)
        {
            DirectoryInfo di = new DirectoryInfo(dir);

            if (di.Exists == false)
            {
                di.Create();
                di = new DirectoryInfo(dir);
            }
        }
        /// <summary>
        /// Until this is called logName is null, so Write(string) names the file by date and hour
        /// only.
        /// </summary>
        public void SetLogName(String name)
        {
            logName = name;
        }

        public void Write(string log)
        {
            // The hour in the name starts a new file each hour, and each call reopens it in append
            // mode.
            string TempFileName = logDir + "\\" + DateTime.Now.ToString("yyyyMMdd-HH-") + logName + ".log";
            try
            {
                using (StreamWriter writer = new StreamWriter(TempFileName, true))
                {
                    string temp = DateTime.Now.ToString("HH:mm:ss ") + log;
                    writer.WriteLine(temp);                 
                    Console.WriteLine(temp);
                }
            }

            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return;
            }
        }
        public void Write(int port_no, string log)
        {
            string TempFileName1 = logDir + "\\" + DateTime.Now.ToString("yyyyMMdd-HH") + ".log";
            string TempFileName2 = logDir + "\\" + DateTime.Now.ToString("yyyyMMdd-HH_") + port_no.ToString() + ".log";

            // Positive ports also log to the shared hourly file; if that write fails, the per-port
            // write is skipped.
            if (port_no > 0)
            {
                try
                {
                    using (StreamWriter writer = new StreamWriter(TempFileName1, true))
                    {
                        string temp = DateTime.Now.ToString("HH:mm:ss ") + log;
                        writer.WriteLine(temp);
                    }
                }

                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    return;
                }
            }
            // Runs for every port_no, including zero or negative, and only this write reaches the
            // console.
            try
            {
                using (StreamWriter writer = new StreamWriter(TempFileName2, true))
                {
                    string temp = DateTime.Now.ToString("HH:mm:ss ") + log;
                    writer.WriteLine(temp);                  
                    Console.WriteLine(temp);
                }
            }

            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return;
            }
        }
    }
}
