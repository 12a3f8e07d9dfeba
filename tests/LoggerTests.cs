/*
 * Checks how SOTraceLogger picks its level and formats its lines. Each test first sets
 * AIP_OPOS_TRACE, AIP_OPOS_TRACE_ALL or the device's TraceFlags registry value. Trace then builds
 * a logger, writes through it, releases it, and reads and deletes the file. TracedLevels reduces
 * that text to which of four levels showed up, and UpTo gives the expected list to compare
 * against. Dispose clears the variables and the registry key so no test leaks its level into the
 * next.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using ibm.pos.serviceobjects;
using Microsoft.Win32;
using Xunit;

namespace POSService.Tests
{
	/// <summary>
	/// The trace rules the service rests on: the level from the environment and the registry,
	/// the trace file's name and its lines. Each test runs in a fresh working folder, where the
	/// default trace path lands.
	/// </summary>
	public class LoggerTests : IDisposable
	{
		const string DeviceClass = "TestClass";
		const string DeviceName = "TestDevice";
		/// <summary>
		/// The device key below this class key holds TraceFlags, and Dispose deletes the whole
		/// class tree.
		/// </summary>
		const string ClassKey = "Software\\OLEForRetail\\ServiceOPOS\\" + DeviceClass;

		/// <summary>
		/// Listed from most to least severe, in TraceLevel's numeric order 1 to 4, so UpTo can
		/// select a prefix with &lt;=.
		/// </summary>
		static readonly TraceLevel[] Levels = { TraceLevel.Error, TraceLevel.Warning, TraceLevel.Info, TraceLevel.Verbose };

		readonly string workingDirectory = Environment.CurrentDirectory;
		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

		public LoggerTests()
		{
			// The logger's relative trace path then resolves inside this test's own folder.
			Environment.CurrentDirectory = dir;
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("AIP_OPOS_TRACE", null);
			Environment.SetEnvironmentVariable("AIP_OPOS_TRACE_ALL", null);
			// Passing false means no error when the key was never created, as in the
			// environment-only tests.
			Registry.LocalMachine.DeleteSubKeyTree(ClassKey, false);
			Environment.CurrentDirectory = workingDirectory;
			Directory.Delete(dir, true);
		}

		static void SetTraceFlags(int flags)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ClassKey + "\\" + DeviceName))
			{
				key.SetValue("TraceFlags", flags);
			}
		}

		/// <summary>
		/// Traces through a new logger for the device and returns what its trace file holds.
		/// </summary>
		static string Trace(Action<Logger> write)
		{
			var logger = new SOTraceLogger();
			// The listener is released after the writes and before the file is read.
			logger.InitializeTrace(DeviceClass, DeviceName);
			write(logger);
			logger.ReleaseListener();
			string file = "C:\\POS\\Log\\oposgw.POSService.Tests." + DeviceClass + ".out";
			// A logger that wrote nothing may leave no file; the empty text then makes
			// TracedLevels return no levels.
			if (!File.Exists(file))
			{
				return string.Empty;
			}
			string text = File.ReadAllText(file);
			// Deleting the file means a second call in the same test reads only its own lines.
			File.Delete(file);
			return text;
		}

		/// <summary>
		/// The levels of the messages that a logger writes when it is asked to write one of each.
		/// </summary>
		static TraceLevel[] TracedLevels()
		{
			string text = Trace(logger =>
			{
				foreach (TraceLevel level in Levels)
				{
					logger.Write(level, "Test", level + " message");
				}
			});
			// With TraceFlags 2, the text holds "Error message" and "Warning message", so this
			// yields Error and Warning.
			return Levels.Where(level => text.Contains(level + " message")).ToArray();
		}

		static TraceLevel[] UpTo(TraceLevel level)
		{
			// UpTo(Info) gives Error, Warning and Info; UpTo(Off) is empty because Off is 0.
			return Levels.Where(l => l <= level).ToArray();
		}

		[Fact]
		public void EnvironmentTracesErrorsOrEverything()
		{
			Environment.SetEnvironmentVariable("AIP_OPOS_TRACE", "ON");
			Assert.Equal(UpTo(TraceLevel.Error), TracedLevels());
			// This lowercase value and the uppercase one above are both accepted.
			Environment.SetEnvironmentVariable("AIP_OPOS_TRACE_ALL", "on");
			Assert.Equal(UpTo(TraceLevel.Verbose), TracedLevels());
		}

		[Fact]
		public void TraceFlagsGiveTheLevelOfTheirNumberAndOffOutsideZeroToFour()
		{
			for (int flags = -1; flags <= 5; flags++)
			{
				SetTraceFlags(flags);
				// Flags 3 gives Info, while -1 and 5 give Off and expect nothing written.
				TraceLevel expected = flags >= 0 && flags <= 4 ? (TraceLevel)flags : TraceLevel.Off;
				Assert.Equal(UpTo(expected), TracedLevels());
			}
		}

		[Fact]
		public void TraceFlagsRaiseTheEnvironmentLevelAndNeverLowerIt()
		{
			Environment.SetEnvironmentVariable("AIP_OPOS_TRACE", "ON");
			// The environment alone gives Error and the flags give Info, so the higher one wins.
			SetTraceFlags(3);
			Assert.Equal(UpTo(TraceLevel.Info), TracedLevels());
			Environment.SetEnvironmentVariable("AIP_OPOS_TRACE_ALL", "ON");
			// Flags 1 (Error) is below the Verbose set by AIP_OPOS_TRACE_ALL, and the environment
			// level stays.
			SetTraceFlags(1);
			Assert.Equal(UpTo(TraceLevel.Verbose), TracedLevels());
		}

		[Fact]
		public void WriteExceptionWritesTheInnerMessageFirst()
		{
			Environment.SetEnvironmentVariable("AIP_OPOS_TRACE", "ON");
			string text = Trace(logger => logger.WriteException(TraceLevel.Error, "Test",
				new InvalidOperationException("outer failure", new IOException("inner failure"))));
			// The inner message must be present (index 0 or more) and come no later than the outer
			// one.
			Assert.InRange(text.IndexOf("inner failure"), 0, text.IndexOf("outer failure"));
		}

		[Fact]
		public void TraceLinesCarryTheCurrentTimeOnTheTwentyFourHourClock()
		{
			Assert.InRange((HRDateTime.HRNow - DateTime.Now).Duration(), TimeSpan.Zero, TimeSpan.FromSeconds(1));
			Environment.SetEnvironmentVariable("AIP_OPOS_TRACE", "ON");
			string line = Trace(logger => logger.Write(TraceLevel.Error, "Test", "now"))
				.Split('\n').Single(l => l.Contains("<Test> : now"));
			// 23 characters covers the 10-character date, a space and the 12-character time; HH
			// fails to parse unless the hour is on the 24-hour clock.
			DateTime time = DateTime.ParseExact(line.Substring(0, 23), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
			Assert.InRange((time - DateTime.Now).Duration(), TimeSpan.Zero, TimeSpan.FromMinutes(1));
		}
	}
}
