/*
 * Wraps two Win32 power calls: GetSystemPowerStatus for the AC and battery state, and
 * SetThreadExecutionState for keeping the machine and display awake. GetPowerStatus gives a single
 * reading. Worker_GetPowerStatus is a BackgroundWorker DoWork handler that polls the same call and
 * hands each reading to the worker's progress subscribers. Changes are logged at DEBUG level
 * through LogManager.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace Mellaza.Managers
{
	static class PowerManager
	{
		[Flags]
		public enum BatteryFlag : byte
		{
			High = 1,
			Low = 2,
			Critical = 4,
			Charging = 8,
			NoSystemBattery = 128,
			Unknown = 255
		}
		public enum ACLineStatus : byte // AC_POWER_STATUS
		{
			Battery = 0,
			AC = 1,
			Unknown = 255
		}

		/// <summary>
		/// Declared as a class with sequential layout so the marshaller passes it by reference and
		/// the native call fills these fields in place. The field order and sizes follow the native
		/// struct: four bytes, then two 32-bit values.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class SYSTEM_POWER_STATUS
		{
			public byte ACLineStatus;
			public byte BatteryFlag;
			public byte BatteryLifePercent;
			public byte Reserved1;
			public Int32 BatteryLifetime;
			public Int32 BatteryFullLifetime;
		}

		[DllImport("Kernel32.DLL", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern Boolean GetSystemPowerStatus(SYSTEM_POWER_STATUS SystemPowerStatus);

		[Flags]
		public enum EXECUTION_STATE : uint
		{
			ES_SYSTEM_REQUIRED = 0x001,
			ES_DISPLAY_REQUIRED = 0x002,
			ES_AWAYMODE_REQUIRED = 0x40,
			/// <summary>
			/// With ES_CONTINUOUS, the requested state lasts until the next call from this thread,
			/// instead of only resetting the idle timers once.
			/// </summary>
			ES_CONTINUOUS = 0x80000000,
		}

		[DllImport("Kernel32.DLL", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE state);
		private static EXECUTION_STATE SetExecutionState(EXECUTION_STATE state)
		{
			return SetThreadExecutionState(state);
		}

		public static void DisableSleep(Boolean value)
		{
			if (value)
			{
				// The call returns the previous state, or 0 on failure. Only 0 is treated as an
				// error.
				if (SetThreadExecutionState(EXECUTION_STATE.ES_SYSTEM_REQUIRED | EXECUTION_STATE.ES_DISPLAY_REQUIRED | EXECUTION_STATE.ES_AWAYMODE_REQUIRED | EXECUTION_STATE.ES_CONTINUOUS) == 0)
				{
					String msg = "Fail to disable sleep mode.";
					LogManager.LogMsg( LogManager.E_LEVEL.DEBUG, msg );
				}
				else
				{
					String msg = "Sleep mode is disabled.";
					LogManager.LogMsg( LogManager.E_LEVEL.DEBUG, msg );
				}

			}
			else
			{
				// Passing ES_CONTINUOUS alone clears the earlier requirements, so the system may
				// sleep again.
				if (SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS) == 0)
				{
					string msg = "Fail to enable sleep mode.";
					LogManager.LogMsg( LogManager.E_LEVEL.DEBUG, msg );
				}
				else
				{
					string msg = "Sleep mode is enabled.";
					LogManager.LogMsg( LogManager.E_LEVEL.DEBUG, msg );
				}
			}
		}

		public static ACLineStatus GetPowerStatus()
		{
			SYSTEM_POWER_STATUS systemPowerStatus = new SYSTEM_POWER_STATUS();
			if (GetSystemPowerStatus(systemPowerStatus))
			{
				// Raw values other than 0 and 1, including 255, map to Unknown, as does a failed
				// call.
				switch (systemPowerStatus.ACLineStatus)
				{
					case 0: return ACLineStatus.Battery; 
					case 1: return ACLineStatus.AC;
					default: return  ACLineStatus.Unknown;
				}
			}
			else
			{
				return ACLineStatus.Unknown;
			}
		}

		static SYSTEM_POWER_STATUS powerStatusPre = new SYSTEM_POWER_STATUS();
		static Boolean getStatusResultPre = false;
		public static void Worker_GetPowerStatus(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = sender as BackgroundWorker;
			// ReportProgress throws when progress reporting is disabled, so in that case the
			// handler returns at once.
			if (!worker.WorkerReportsProgress) return;

			while (true)
			{
				System.Threading.Thread.Sleep(100);
				// A new object for each poll means the one already passed to ReportProgress is not
				// overwritten by the next reading.
				SYSTEM_POWER_STATUS powerStatus = new SYSTEM_POWER_STATUS();
				Boolean getStatusResult = GetSystemPowerStatus(powerStatus);
				if (getStatusResult)
				{
					String s = "";
					switch (powerStatus.ACLineStatus)
					{
						case 0: s = "Battery Mode"; break;
						case 1: s = "AC Mode"; break;
						default: s = "Unknown Power Status"; break;
					}
					// powerStatusPre starts zeroed, so a first reading on battery is not logged
					// but a first reading on AC is.
					if (powerStatus.ACLineStatus != powerStatusPre.ACLineStatus)
					{
						LogManager.LogMsg( LogManager.E_LEVEL.DEBUG, s );
						String s2 = String.Format( "powerStatus.BatteryLifePercent = {0}", powerStatus.BatteryLifePercent );
						LogManager.LogMsg( LogManager.E_LEVEL.DEBUG, s2 );
					}

					// Every successful poll, about ten per second, is reported with 100 percent
					// and the status object as UserState.
					worker.ReportProgress( 100, powerStatus );
				}
				getStatusResultPre = getStatusResult;
				// After a failed call, the unfilled object becomes the previous reading.
				powerStatusPre = powerStatus;
			}
		}
	}
}
