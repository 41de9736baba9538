/*
 * Writes timestamped lines to one log file per run; the static constructor names that file from
 * the current date and time. LogMsg is the only writer, and NewLine and LogException format their
 * input and hand it to it. A Mutex shared by all threads serializes writes. Error text from failed
 * writes is kept in pendingLog until a later write succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Mellaza.Managers
{
    public class LogManager
    {
        #region define
        public enum E_LEVEL
        {
            EXCEPTION,
            CRITICAL,
            NORMAL,
            DEBUG
        };
        #endregion

        #region static
        private static Mutex mutex = new Mutex();
        private static string FilePathName = "";
        private static List<string> pendingLog = new List<string>();

        public static E_LEVEL LogLevel = E_LEVEL.NORMAL;

        static LogManager()
        {
            mutex.WaitOne();
            {
                try
                {
                    // Check log folder
                    string FolderPath = @"C:\hp\data\oa";
                    if (!System.IO.Directory.Exists(FolderPath))
                    {
                        System.IO.Directory.CreateDirectory(FolderPath);
                        DirectoryInfo folderInfo = new DirectoryInfo(FolderPath);
                        // Hidden is applied only when the folder is created here, so an existing
                        // folder keeps its attributes.
                        folderInfo.Attributes = FileAttributes.Hidden;
                    }

                    int year = DateTime.Now.Year;
                    int month = DateTime.Now.Month;
                    int day = DateTime.Now.Day;
                    int hour = DateTime.Now.Hour;
                    int minute = DateTime.Now.Minute;
                    int sec = DateTime.Now.Second;

                    // Zero-padded fields give names of the form yyyy-MM-dd HH-mm-ss_GPUBG.Log, so
                    // two starts in the same second append to the same file.
                    string FileName = string.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}-{4:D2}-{5:D2}_GPUBG.Log", year, month, day, hour, minute, sec);
                    FilePathName = string.Format("{0}\\{1}", FolderPath, FileName);
                }
                catch (Exception ex)
                {
                    // set empty if exception
                    FilePathName = "";
                    // An empty path turns logging off for the rest of the run: LogMsg returns
                    // before opening a file, so this call writes nothing.
                    LogException("LogManager.LogManager", ex);
                }
            }
            mutex.ReleaseMutex();
        }

        public static void NewLine()
        {
            LogMsg(E_LEVEL.NORMAL, "");
        }
        public static void LogException(string functionName, Exception Ex)
        {
            int hr = Marshal.GetHRForException(Ex);
            string msg = string.Format("{0} - HRESULT:0x{1:X8}. {2}", functionName, hr, Ex.Message);
            LogMsg(E_LEVEL.EXCEPTION, msg);
        }

        public static void LogMsg(E_LEVEL logLevel, string msg)
        {
            mutex.WaitOne();

            // The level only picks a prefix, and NORMAL and DEBUG text is written without one.
            switch (logLevel)
            {
                case E_LEVEL.EXCEPTION: msg = string.Format("[Exception] {0}", msg); break;
                case E_LEVEL.CRITICAL: msg = string.Format("[Critical] {0}", msg); break;
                case E_LEVEL.NORMAL: break;
                case E_LEVEL.DEBUG: break;
            }

            if (FilePathName.Length == 0)
            {
                mutex.ReleaseMutex();
                return;
            }

            StreamWriter Log = null;
            
            try
            {
                Log = File.AppendText(FilePathName);
                // For output pending exception
                string _msg;
                // Queued errors are written first, stamped with the time of this flush and not the
                // time of the failure.
                while (pendingLog.Count > 0)
                {
                    _msg = string.Format("[{0:G}] {1}", DateTime.Now, pendingLog[0]);
                    Log.WriteLine(_msg);
                    pendingLog.RemoveAt(0);
                }

                // Frame 1 is the direct caller of LogMsg, so lines sent through LogException or
                // NewLine name those methods and not their callers.
                MethodBase methodInfo = new StackTrace().GetFrame(1).GetMethod();
                string className = methodInfo.ReflectedType.Name;
                string fullMsg = string.Format("[{0:G}][{1}][{2}] {3}",
                    DateTime.Now, className, methodInfo.Name, msg);

                Log.WriteLine(fullMsg);
            }
            catch (Exception ex)
            {
                // The message being logged is lost; only this error text is queued for the next
                // successful open.
                string _msg = string.Format("[Exception] LogMsg - {0}", ex.Message);
                pendingLog.Add(_msg);
            }
            finally
            {
                if (Log != null) Log.Close();
            }

            mutex.ReleaseMutex();
        }
        #endregion
    }
}
