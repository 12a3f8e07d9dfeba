/*
 * Provides file tracing through System.Diagnostics.Trace for the device services, and
 * InitializeTrace must run before anything else. It builds a TraceSwitch whose level comes from
 * two environment variables and a registry TraceFlags value. If that level is not Off, it opens a
 * listener that appends to a log file in a directory taken from the registry or a default path.
 * Write then emits HRDateTime-stamped lines when the switch level allows, and failures are caught.
 * The two subclasses fill the module name, header text and file name from the calling assembly.
 * ReleaseListener detaches and closes the file.
 */
namespace ibm.pos.serviceobjects
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Reflection;
	using Microsoft.Win32;

	/// <summary>
	/// Logger Class.
	/// </summary>
	public abstract class Logger
	{
		private string module = string.Empty;
		protected static string CMVC_INFO = "%W%";
		/// <summary>
		/// The placeholders {0} to {3} are filled in the subclass constructors: module name plus
		/// version, CLR version, OS string and OS version number. The result is the first line
		/// written to each newly opened listener.
		/// </summary>
		protected string TRACE_INIT_STRING = CMVC_INFO + "\n" + "{0} using .NET CLR Version {1} under {2} ({3})";

		private string TRACE_DEFAULT_PATH = "C:\\POS\\";
		private string TRACE_DIR = "Log\\";
		/// <summary>
		/// Subclass constructors replace {0} with Module, so module Foo gives "oposgw.Foo".
		/// CreateListener then adds the device class and extension, as in "oposgw.Foo.Scanner.out".
		/// </summary>
		protected string TRACE_FILENAME = "oposgw.{0}";
		private string TRACE_EXTENSION = "out";
		private string REGISTRY_PATH = "Software\\OLEForRetail\\ServiceOPOS";
		private string REGISTRY_PATH_INSTALL_DIR = "SOFTWARE\\Solvimex\\Solvimex UnifiedPOS for Windows";
		private string REGISTRY_KEY_INSTALL_DIR = "INSTALLDIR";
		private string REGISTRY_KEY_TRACE_FLAG = "TraceFlags";
		private string ENVIRONMENT_OPOS_TRACE = "AIP_OPOS_TRACE";
		private string ENVIRONMENT_OPOS_TRACE_ALL = "AIP_OPOS_TRACE_ALL";

		/// <summary>
		/// Module Name Property.
		/// </summary>
		public string Module
		{
			get
			{
				return module; 
			}
			set
			{ 
				module = value;
			}
		}
		#region Initialize Trace
		/// <summary>
		/// Module serves as both device class and switch name, and TraceFlags is read from the base
		/// registry path, not from a per-device subkey.
		/// </summary>
		public void InitializeTrace()
		{
			string deviceClass = this.Module;
			string deviceName = "Solvimex OPOS Device Services";		// デフォルトデバイス名
			InitializeTrace(deviceClass, deviceName, REGISTRY_PATH);
		}
		
		public void InitializeTrace(string deviceClass, string deviceName)
		{
			string deviceKey = GetDeviceKey(deviceClass, deviceName);
			InitializeTrace(deviceClass, deviceName, deviceKey);
		}

		private void InitializeTrace(string deviceClass, string deviceName, string deviceKey)
		{
			// The level starts Off. The environment variables can set it, and the registry value
			// can then only raise it.
			traceSwitch = new TraceSwitch(deviceClass, deviceName);
			traceSwitch.Level = TraceLevel.Off;
			string environment = string.Empty;
			try
			{
				#region 環境変数
				environment = Environment.GetEnvironmentVariable(ENVIRONMENT_OPOS_TRACE);
				string environment2 = Environment.GetEnvironmentVariable(ENVIRONMENT_OPOS_TRACE_ALL);
				// The comparison ignores case. The _ALL variable is checked second, so when both
				// variables are ON the level ends at Verbose.
				if (environment != null && environment.ToUpper().Equals("ON"))
				{
					traceSwitch.Level = TraceLevel.Error;
				}
				if (environment2 != null && environment2.ToUpper().Equals("ON"))
				{
					traceSwitch.Level = TraceLevel.Verbose;
				}
				#endregion
				#region レジストリ取得
				// If the key is absent, OpenSubKey returns null and the next call throws. The
				// empty catch then keeps the environment level. A missing TraceFlags value
				// converts to 0, which means Off.
				RegistryKey key = Registry.LocalMachine.OpenSubKey(deviceKey);
				object traceFlags = key.GetValue(REGISTRY_KEY_TRACE_FLAG);
				key.Close();
				TraceLevel traceLevel = GetTraceLevel(Convert.ToInt32(traceFlags));
				// The registry level only raises the switch. For example, if the environment gave
				// Verbose and the registry gives Error, the check Error > Verbose is false, so the
				// level stays Verbose.
				switch (traceLevel)
				{
					case TraceLevel.Error:
						if (TraceLevel.Error > traceSwitch.Level)
						{
							traceSwitch.Level = TraceLevel.Error;
						}
						break;
					case TraceLevel.Warning:
						if (TraceLevel.Warning > traceSwitch.Level)
						{
							traceSwitch.Level = TraceLevel.Warning;
						}
						break;
					case TraceLevel.Info:
						if (TraceLevel.Info > traceSwitch.Level)
						{
							traceSwitch.Level = TraceLevel.Info;
						}
						break;
					case TraceLevel.Verbose:
						traceSwitch.Level = TraceLevel.Verbose;
						break;
					case TraceLevel.Off:
						break;
					default:
						break;
				}
				#endregion
			}
			catch
			{
			}
			finally
			{
				// This runs in finally, so a listener is still created after a registry failure
				// whenever the environment turned tracing on.
				if (traceSwitch.Level != TraceLevel.Off)
				{
					CreateListener(deviceClass);
				}
			}
		}
		#endregion

		private TraceLevel GetTraceLevel(int traceFlagsValue)
		{
			TraceLevel retval = TraceLevel.Off;
			// Each flag from 0 to 4 gives the TraceLevel of its number, and any value
			// outside 0 to 4 gives Off.
			if (traceFlagsValue >= 0 && traceFlagsValue <= 4)
			{
				switch (traceFlagsValue)
				{
					case 0:
						retval = TraceLevel.Off;
						break;
					case 1:
						retval = TraceLevel.Error;
						break;
					case 2:
						retval = TraceLevel.Warning;
						break;
					case 3:
						retval = TraceLevel.Info;
						break;
					case 4:
						retval = TraceLevel.Verbose;
						break;
					default:
						retval = TraceLevel.Off;
						break;
				}
			}
			return retval;
		}

		public void ReleaseListener()
		{
			// The listener stays added even after a failed write turns the level Off, so only the
			// listener is checked; closing it closes the trace file.
			if (traceListener != null)
			{
				Trace.Listeners.Remove(traceListener);
				traceListener.Close();
			}
		}

		private TraceSwitch traceSwitch;

		/// <summary>
		/// deviceName must not be null because Trim is called on it. Class "Scanner" with name
		/// "Main" gives the base path plus "\Scanner\Main", and a blank name gives the base path
		/// alone.
		/// </summary>
		private string GetDeviceKey(string deviceClass, string deviceName)
		{
			string retval = REGISTRY_PATH;
			if (deviceName.Trim().Length > 0)
			{
				retval = string.Format("{0}\\{1}\\{2}", REGISTRY_PATH, deviceClass, deviceName);
			}
			return retval;
		}

		private TextWriterTraceListener traceListener;

		/// <summary>
		/// Create Listener.
		/// </summary>
		protected void CreateListener(string deviceClass)
		{
			try
			{
				string path = GetTracePath();
				if (path != null && path.Trim().Length > 0)
				{
					string fileName = string.Format("{0}{1}.{2}.{3}", path, TRACE_FILENAME, deviceClass, TRACE_EXTENSION);
					WriteConsole(string.Format("fileName : {0}", fileName));
					if (fileName != null && fileName.Trim().Length > 0)
					{
						try
						{
							// Append mode creates the file if it is absent. ReadWrite sharing lets
							// other instances open the same file. AutoFlush writes each line out
							// at once.
							Stream outFile = File.Open(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
							traceListener = new TextWriterTraceListener(outFile);
							Trace.Listeners.Add(traceListener);
							Trace.AutoFlush = true;
							Trace.WriteLine(TRACE_INIT_STRING);
						}
						catch(Exception ex)
						{
							// Any failure turns the switch Off, so isActive returns false from
							// then on and Write does nothing.
							traceSwitch.Level = TraceLevel.Off;
							DebugException(ex, "CreateListener", string.Empty);
						}
					}
					else
					{
						traceSwitch.Level = TraceLevel.Off;
						DebugException(new Exception("Trace filename not set."), "CreateListener", string.Empty);
					}
				}
				else
				{
					traceSwitch.Level = TraceLevel.Off;
					DebugException(new Exception("Trace path not set"), "CreateListener", string.Empty);
				}
			}
			catch(Exception ex)
			{
				traceSwitch.Level = TraceLevel.Off;
				DebugException(ex, "CreateListener", "try all");
			}
		}
		#region Write
		/// <summary>
		/// Write
		/// </summary>
		/// <param name="traceLevel">traceLevel.</param>
		/// <param name="methodName">Method Name.</param>
		/// <param name="message">Message.</param>
		public void Write(TraceLevel traceLevel, string methodName, string message)
		{
			try
			{
				// isActive counts every listener in the global Trace.Listeners collection, not
				// only the one this instance added.
				if (isActive())
				{
					DateTime now = HRDateTime.HRNow;
					string traceString = string.Format("{0} [{1}] <{2}> : {3}", now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Module, methodName, message);
					// A message is written when its level is at or below the switch level. With
					// the switch at Warning, Error and Warning lines are written and Info is
					// skipped.
					if (traceLevel <= traceSwitch.Level)
					{
						try
						{
							Trace.WriteLine(traceString);
						}
						catch(Exception ex)
						{
							traceSwitch.Level = TraceLevel.Off;
							DebugException(ex, "Write", traceString);
						}
					}
				}
			}
			catch(Exception ex)
			{
				DebugException(ex, "Write", message);
			}
		}
		#endregion

		public bool isActive()
		{
			bool retval = false;
			try
			{
				if (traceSwitch.Level != TraceLevel.Off
					&& Trace.Listeners.Count > 0)
				{
					retval = true;
				}
			}
			catch (Exception ex)
			{
				DebugException(ex, "isActive", string.Empty);
			}
			return retval;
		}

		private string GetTracePath()
		{
			WriteConsole("GetTracePath --->");
			// The default is C:\POS\Log\. A registry install directory replaces it, with a
			// backslash added only if one is missing, so both "D:\App" and "D:\App\" give
			// "D:\App\Log\".
			string tracePath = TRACE_DEFAULT_PATH + TRACE_DIR;
			// レジストリの取得
			WriteConsole(string.Format("REGISTRY_PATH_INSTALL_DIR) : {0}",REGISTRY_PATH_INSTALL_DIR));
			RegistryKey key = Registry.LocalMachine.OpenSubKey(REGISTRY_PATH_INSTALL_DIR);
			object installDir = null;
			try
			{
				WriteConsole(string.Format("REGISTRY_KEY_INSTALL_DIR : {0}",REGISTRY_KEY_INSTALL_DIR));
				if (key != null)
				{
					installDir = key.GetValue(REGISTRY_KEY_INSTALL_DIR);
					key.Close();
					if (installDir != null)
					{
						tracePath = installDir.ToString().EndsWith("\\")
							? string.Format("{0}{1}", installDir.ToString(), TRACE_DIR)
							: string.Format("{0}\\{1}", installDir.ToString(), TRACE_DIR);
					}
				}
			}
			catch (Exception ex)
			{
				WriteConsole(string.Format("Exception : {0}", ex.Message));
				DebugException(ex, "GetTracePath", string.Empty);
			}
			// レジストリ取得 END

			// ディレクトリ確認
			try
			{
				// A failure to create the directory is caught and the path is still returned.
				// File.Open in CreateListener then fails and turns tracing off.
				if (!Directory.Exists(tracePath))
				{
					Directory.CreateDirectory(tracePath);
				}
			}
			catch (Exception ex)
			{
				WriteConsole(string.Format("Exception : {0}", ex.Message));
				DebugException(ex, "GetTracePath", string.Empty);
			}
			WriteConsole(string.Format("TracePath : {0}", tracePath));
			WriteConsole("GetTracePath <---");
			return tracePath;
		}
		#region Logger

		protected void DebugException(Exception Ex, string method, string observs)
		{
		}

		public static void WriteDebug(string message)
		{
		}

		public static void WriteConsole(string message)
		{
		}

		public static void WriteEvent(string message)
		{
		}

		/// <summary>
		/// The method recurses into inner exceptions before writing, so the innermost message is
		/// written first and the outermost last.
		/// </summary>
		public void WriteException(TraceLevel traceLevel, string methodName, Exception Ex)
		{
			if (Ex.InnerException != null)
			{
				WriteException(traceLevel, methodName, Ex.InnerException);
			}
			Write(traceLevel, methodName, Ex.Message);
		}
		#endregion
	}

	/// <summary>
	/// SOトレースログ出力機能
	/// </summary>
	public sealed class SOTraceLogger : Logger
	{
		public SOTraceLogger()
		{
			// FullName splits on commas: [0] is the simple name and [1] is the " Version=…" part.
			// The joined string goes only into the header, while Module gets the simple name
			// alone.
			string assemblyName = Assembly.GetCallingAssembly().FullName.Split(',')[0];
			string assemblyVersion = Assembly.GetCallingAssembly().FullName.Split(',')[1];
			string module = assemblyName + assemblyVersion;
			Module = assemblyName;
			//バージョン情報取得用文字列の定義
			TRACE_INIT_STRING =
				string.Format(TRACE_INIT_STRING,
				module,
				Environment.Version,
				Environment.OSVersion.ToString(),
				Environment.OSVersion.Version.ToString());

			TRACE_FILENAME = string.Format(TRACE_FILENAME, Module);
		}
	}
	/// <summary>
	/// デバイスサービスログ出力機能
	/// </summary>
	public class TraceLogger : Logger
	{
		public TraceLogger()
		{
			// These are the same steps as in SOTraceLogger, run against the assembly that calls
			// this constructor.
			string assemblyName = Assembly.GetCallingAssembly().FullName.Split(',')[0];
			string assemblyVersion = Assembly.GetCallingAssembly().FullName.Split(',')[1];
			string module = assemblyName + assemblyVersion;
			Module = assemblyName;
			//バージョン情報取得用文字列の定義
			TRACE_INIT_STRING =
				string.Format(TRACE_INIT_STRING,
				module,
				Environment.Version,
				Environment.OSVersion.ToString(),
				Environment.OSVersion.Version.ToString());

			TRACE_FILENAME = string.Format(TRACE_FILENAME, Module);
		}
	}
}
