/*
 * Appends information and exception entries to a log file under a configurable directory, each
 * framed by start and end dump lines. The file is created lazily on the first write after
 * construction or after SetLogDirPath. Its path is <dir>/log/<guid>.log, so each directory setting
 * gets a new file. Both Log methods swallow every exception, so logging never throws to the
 * caller.
 */
using System;
using System.IO;

namespace DataLakeConsoleAppDotNet
{
    public class Logger
    {
        /// <summary>
        /// A shared instance, although the public constructor also allows separate loggers with
        /// their own files.
        /// </summary>
        public static Logger Instance = new Logger();

        /// <summary>
        /// An empty value means the log file has not been created yet; the next Log call creates
        /// it.
        /// </summary>
        private string strLogFilePath = string.Empty;
        private string strLogDirPath = string.Empty;
        /// <summary>
        /// Each write replaces this writer, and the using block disposes it at the end of that
        /// write.
        /// </summary>
        StreamWriter sw = null;
        public Logger()
        {
        }

        /// <summary>
        /// Resetting the file path makes the next Log call create a new file under the new
        /// directory.
        /// </summary>
        public void SetLogDirPath(string path)
        {
            // Surrounding whitespace is trimmed first and quotes second; for example, ' "C:\logs"
            // ' becomes C:\logs.
            strLogDirPath = path.Trim().Trim('"');
            strLogFilePath = string.Empty;
        }
        public void Log(string str)
        {
            try
            {
                if (string.IsNullOrEmpty(strLogFilePath))
                {
                    strLogFilePath = GetLogFilePath();
                }
                WriteInfoLog(strLogFilePath, str);
            }
            catch
            { }
        }
        //重载方法，记录异常错误
        public void Log(Exception objException)
        {
            try
            {
                if (string.IsNullOrEmpty(strLogFilePath))
                {
                    strLogFilePath = GetLogFilePath();
                }
                WriteErrorLog(strLogFilePath, objException);
            }
            catch
            { }
        }
        //判断文件夹是否存在，不存在则创建
        void CheckDirectory(string strPathName)
        {
            FileInfo objFileInfo=new FileInfo(strPathName);
            // Creates the log file's parent directory, including missing intermediate folders,
            // before the file is opened.
            if (!objFileInfo.Directory.Exists)
            {
                //创建文件夹
                System.IO.Directory.CreateDirectory(objFileInfo.Directory.FullName);
            }
        }

        /// <summary>
        /// 写入信息记录日志
        /// </summary>
        /// <param name="strPathName">日志文件路径</param>
        /// <param name="info">信息内容</param>
        void WriteInfoLog(string strPathName,string info)
        {
            // Opens in append mode, so each entry is added after the earlier ones in the same
            // file.
            using (sw = new StreamWriter(strPathName, true))
            {
                sw.WriteLine("---------------------------Start Dump-----------------------------------");
                sw.WriteLine("Date        : " + DateTime.Now.ToShortDateString());
                sw.WriteLine("Time        : " + DateTime.Now.ToLongTimeString());
                sw.WriteLine("Info        : " + info);
                sw.WriteLine("----------------------------End Dump-----------------------------------");

            }
        }

        /// <summary>
        /// 写入错误记录日志
        /// </summary>
        /// <param name="strPathName">日志文件路径</param>
        /// <param name="objException">错误对象</param>
        void WriteErrorLog(string strPathName, Exception objException)
        {
            using (sw = new StreamWriter(strPathName, true))
            {
                sw.WriteLine("---------------------------Start Dump-----------------------------------");
                // Source, TargetSite and StackTrace are null for an exception that was never thrown.
                sw.WriteLine("Source: " + objException.Source?.Trim());
                sw.WriteLine("Method: " + objException.TargetSite?.Name);
                sw.WriteLine("Date: " + DateTime.Now.ToShortDateString());
                sw.WriteLine("Time: " + DateTime.Now.ToLongTimeString());
                // Message is always present on an exception, unlike Source, TargetSite and
                // StackTrace.
                sw.WriteLine("Error Mesaage: " + objException.Message.ToString().Trim());
                sw.WriteLine("Stack Trace: " + objException.StackTrace?.Trim());
                sw.WriteLine("----------------------------End Dump-----------------------------------");
            }
        }

        private string GetLogFilePath()
        {
            // A new Guid per call gives each logger and directory setting its own file.
            string fileName = Guid.NewGuid().ToString()+ ".log";
            string log = Path.Combine(strLogDirPath, "log");
            string logPath = Path.Combine(log, fileName);

            if (File.Exists(logPath))
            {
                return logPath;
            }
            else
            {
                CheckDirectory(logPath);

                //创建文件
                FileStream objFileStream = new FileStream(logPath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                objFileStream.Close();

                return logPath;
            }
        }

    }
}
