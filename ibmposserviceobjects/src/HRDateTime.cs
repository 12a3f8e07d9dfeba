/*
 * Supplies DateTime values built from the Windows performance counter rather than the system
 * clock. The static constructor reads the counter frequency and, with thread and process priority
 * briefly raised, records the gap between the counter-based tick count and DateTime.Now. HRNow
 * subtracts that gap from each fresh counter reading, so its result tracks wall-clock time at
 * counter resolution.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;

namespace ibm.pos.serviceobjects
{
	/// <summary>
	/// DateTime with better resolution
	/// </summary>
	public sealed class HRDateTime
	{
		[DllImport("kernel32")]
		private static extern uint QueryPerformanceCounter(ref long t);

		[DllImport("kernel32")]
		private static extern uint QueryPerformanceFrequency(ref long t);

		/// <summary>
		/// lngBaseFreq holds counter counts per second; lngTicksOffset holds counter ticks minus
		/// DateTime.Now ticks at type initialization. Both are written once, in the static
		/// constructor.
		/// </summary>
		private static long lngBaseFreq, lngTicksOffset;

		public static DateTime HRNow
		{
			[System.Diagnostics.DebuggerStepThrough()]
			get 
			{
				long lngTime = GetTicks();

				// If the frequency read gave 0, GetTicks returns 0 and the offset is minus the
				// start time, so this always yields the moment the type was initialized.
				return new DateTime(lngTime - lngTicksOffset);
			}
		}
		/// <summary>
		/// 静的コンストラクタ.
		/// </summary>
		static HRDateTime()
		{
			// CPU周波数取得(1sec) - 精度約0.1us
			QueryPerformanceFrequency(ref lngBaseFreq);
			// method-last timings should be more valid if we 'wake-up' first
			ThreadPriority tp = Thread.CurrentThread.Priority;
			Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;

			Process p = Process.GetCurrentProcess();
			if (p != null)
			{
				ProcessPriorityClass pp = p.PriorityClass;
				// Raising priority keeps the counter read and the DateTime.Now read close
				// together. The old priorities are restored only inside this branch.
				p.PriorityClass = ProcessPriorityClass.RealTime;
				
				long lngPerfTime = GetTicks();
				lngTicksOffset = lngPerfTime - DateTime.Now.Ticks;
				
				Thread.CurrentThread.Priority = tp;
				p.PriorityClass = pp;
			}
		}
		public static long GetTicks()
		{
			long retval = 0;
			if (lngBaseFreq != 0)
			{
				// 現在時刻取得 - 精度約0.1us
				long lngTime = 0;
				QueryPerformanceCounter(ref lngTime);	// CPU時刻の取得
				// This converts counts to 100-nanosecond DateTime ticks. At 3,000,000 counts per
				// second the divisor is 0.3, so 3,000,000 counts become 10,000,000 ticks, one
				// second.
				retval = (long)(lngTime / ((float)lngBaseFreq / 10000000.0));
			}
			return retval;
		}
	}
}
