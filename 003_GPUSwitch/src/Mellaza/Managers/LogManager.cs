/*
 * Appends timestamped log lines to one file per process run, named from the time the class is
 * first used. The static constructor fixes the path in a hidden directory, and every write goes
 * through LogMsg, which NewLine and LogException also call. A single static mutex serializes
 * writers. Lines that failed to be written are queued and flushed ahead of the next message that
 * succeeds. An empty path turns logging off.
 */
using System;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Mellaza.Managers
{
	public class LogManager
	{
		private static Mutex mutex = new Mutex();
		private static string FilePathName = "";
		private static List<string> pendingLog = new List< string >();

		public static E_LEVEL LogLevel = E_LEVEL.NORMAL;
		static LogManager()
		{
			// If setup throws, the path stays empty. This LogException call and all later messages
			// are then dropped by LogMsg's empty-path check.
			mutex.WaitOne();
			try
			{
				string DirName = @"c:\hp\data\oa";
				if( ! Directory.Exists( DirName ) )
				{					
					Directory.CreateDirectory( DirName );
					DirectoryInfo dInfo = new DirectoryInfo( DirName );
					dInfo.Attributes = FileAttributes.Hidden;					
				}
				int year    = DateTime.Now.Year;
				int month   = DateTime.Now.Month;
				int day     = DateTime.Now.Day;
				int hour    = DateTime.Now.Hour;
				int minute  = DateTime.Now.Minute;
				int second  = DateTime.Now.Second;

				// A start time of 09:05:07 gives a name ending in 09-05-07_GPU.Log.
				string FileName = String.Format( "{0:D4}-{1:D2}-{2:D2} {3:D2}-{4:D2}-{5:D2}_GPU.Log", 
					year, month, day, hour, minute, second );
				FilePathName = String.Format( "{0}\\{1}", DirName, FileName );
			}
			catch( Exception ex )
			{				
				FilePathName = "";
				LogManager.LogException( String.Format("LogManager.LogManager"), ex );
			}
			mutex.ReleaseMutex();
		}

		public enum E_LEVEL
		{
			EXCEPTION = 0,
			CRITICAL  = 1,
			NORMAL    = 2,
			DEBUG     = 3,
		}

		public static void NewLine()
		{
			LogMsg( E_LEVEL.NORMAL, "" );
		}
		public static void LogException( string functionName, Exception Ex )
		{
			Int32 hr = Marshal.GetHRForException( Ex );
			string msg = String.Format("{0} - HRESULT:0x{1:X8}. {2}", functionName, hr, Ex.Message );
			LogMsg( E_LEVEL.EXCEPTION, msg );
		}
		public static void LogMsg(E_LEVEL logLevel, string msg)
		{
			mutex.WaitOne();
			switch( logLevel )
			{
				case E_LEVEL.EXCEPTION:
					msg = String.Format("[Exception] {0}", msg );
					break;
				case E_LEVEL.CRITICAL:
					msg = String.Format("[Critical] {0}", msg );
					break;
				case E_LEVEL.NORMAL:
					break;
				case E_LEVEL.DEBUG:
					break;
			}

			// Returns before touching the file when setup failed, and still releases the mutex so
			// later callers are not blocked.
			if (FilePathName.Length == 0) 
			{
				mutex.ReleaseMutex();
				return;
			}
			Boolean rst;
			rst = File.Exists( FilePathName );
			StreamWriter writer = null;
			try
			{
				writer = File.AppendText( FilePathName );
				string s;
				while( pendingLog.Count > 0 )
				{
					// Queued lines are stamped with the time they are flushed, not the time the
					// earlier write failed.
					s = String.Format( "[{0:G}] {1}", DateTime.Now, pendingLog[0] );
					writer.WriteLine(s);
					pendingLog.RemoveAt(0);
				}

				// Frame 1 is LogMsg's direct caller, so entries made through NewLine or
				// LogException name those LogManager methods rather than their callers.
				MethodBase methodInfo = new StackTrace().GetFrame(1).GetMethod();
                String className      = methodInfo.ReflectedType.Name;
                string s2 = String.Format( "[{0:G}][{1}][{2}] {3}", DateTime.Now, className, methodInfo.Name, msg );
				writer.WriteLine(s2);	
			}	
			catch( Exception ex )
			{
				// Only the error text is queued for the next call, not the message that failed to
				// be written.
				string s = String.Format( "[Exception] LogMsg - {0}", ex.Message );
				pendingLog.Add(s);
			}
			finally
			{
				if (writer != null) writer.Close();
			}
			mutex.ReleaseMutex();
		}
	}
}
