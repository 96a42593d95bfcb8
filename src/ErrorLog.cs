using System;
using System.IO;
using System.Text;
using System.Threading;

namespace TelroLin
{
    /// <summary>
    /// Static logger that appends timestamped lines to err2.0.txt under FilePath; every failure
    /// inside it is swallowed so logging never throws to the caller.
    /// </summary>
    class ErrorLog
    {
        public static string m_FilePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\LR_Data\";
   

        private static ReaderWriterLock m_lock = new ReaderWriterLock();

        public static string FilePath { get => m_FilePath; set => m_FilePath = value; }

        /// <summary>
        /// 增加异常日志
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="position">发生异常位置</param>
        public static void AddErrorLog(Exception ex, string position = "")
        {
            AddLog(position + " error：" + ex.Message + Environment.NewLine +
                      ex.Source + Environment.NewLine +
                      ex.StackTrace);
        }

        /// <summary>
        /// 增加日志
        /// </summary>
        /// <param name="message"></param>
        public static void AddLog(string message)
        {
            // An empty or null folder turns logging off entirely.
            if (m_FilePath == null || m_FilePath.Length == 0) return;

            string filepath = m_FilePath;
            string fullname = filepath + "err2.0.txt";

            FileStream fs = null;
     
            // The lock is waited for indefinitely and only serialises writers within this process.
            m_lock.AcquireWriterLock(Timeout.Infinite);
            try
            {

                if (!Directory.Exists(filepath))
                {
                    Directory.CreateDirectory(filepath);
                }

                if (!File.Exists(fullname))
                {
                    FileStream fsCreate = File.Create(fullname);

                    fsCreate.Close();
                }

                byte[] byteData = Encoding.UTF8.GetBytes(DateTime.Now.ToString() + ":" + message + "\r\n");

                fs = File.OpenWrite(fullname);
               
                // OpenWrite does not truncate, so moving to the end makes each call append instead
                // of overwriting earlier bytes.
                fs.Position = fs.Length;
              
                fs.Write(byteData, 0, byteData.Length);
            }
            catch { }
            finally
            {
         
                // The stream is closed before the lock is released, so the next writer never finds
                // this handle still open.
                if (fs != null)
                {
                    fs.Close();
                }

                m_lock.ReleaseWriterLock();

            }
        }
    }
}
