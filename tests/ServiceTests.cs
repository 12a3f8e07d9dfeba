/*
 * Runs POSService.exe as a separate process and talks to it as a remoting client. It is run either
 * in console mode under mono, as a daemon under mono-service stopped with kill, or through
 * installutil. Each test instance gets a fresh temp folder as the service's working folder. Both
 * stdout and stderr go into one locked buffer. Readiness is detected by polling that buffer, or
 * the trace file, for the registration line. Devices are then activated through the TCP and IPC
 * client channels registered once per process. Tests do not run in parallel because every service
 * binds the same TCP port and IPC name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security;
using System.Text;
using System.Threading;
using ibm.pos.serviceobjects;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace POSService.Tests
{
	/// <summary>
	/// The service's jobs, each run as its users run it: POSService.exe started by mono,
	/// mono-service or installutil in a fresh working folder.
	/// </summary>
	public class ServiceTests : IDisposable
	{
		const string TcpUrl = "tcp://localhost:8051/IBMPOSServices";
		const string IpcUrl = "ipc://POSService/IBMPOSServices";
		const string Registered = "Master thread has registered all devices.";

		static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "POSService.exe");
		/// <summary>
		/// This is the folder holding the runtime's core library; installutil.exe is looked for
		/// there.
		/// </summary>
		static readonly string MonoDir = Path.GetDirectoryName(typeof(object).Assembly.Location);
		/// <summary>
		/// These are all fourteen device classes that console mode must serve over TCP.
		/// </summary>
		static readonly Type[] Devices = {
			typeof(POSPrinter), typeof(FiscalPrinter), typeof(MSR), typeof(POSKeyboard), typeof(MotionSensor),
			typeof(MICR), typeof(CheckScanner), typeof(CashDrawer), typeof(Scanner), typeof(ToneIndicator),
			typeof(HardTotals), typeof(LineDisplay), typeof(Keylock), typeof(Scale) };

		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		readonly StringBuilder output = new StringBuilder();

		static ServiceTests()
		{
			// The static constructor runs once, so these client channels are shared by every test
			// in the process.
			ChannelServices.RegisterChannel(new TcpClientChannel(), false);
			ChannelServices.RegisterChannel(new IpcClientChannel(), false);
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		Process Start(string program, string arguments, params string[] environment)
		{
			// Shell execution must be off for redirection; stdin is redirected so StopConsole can
			// press Enter.
			var info = new ProcessStartInfo(program, arguments) {
				UseShellExecute = false, WorkingDirectory = dir,
				RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			// Arguments come as name, value pairs, such as "AIP_OPOS_FORCE_TCP", "on".
			for (int i = 0; i < environment.Length; i += 2)
			{
				info.EnvironmentVariables[environment[i]] = environment[i + 1];
			}
			var process = Process.Start(info);
			// Events arrive on other threads, hence the lock; the null Data sent at stream end
			// adds an empty line.
			process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			return process;
		}

		string Output
		{
			get { lock (output) return output.ToString(); }
		}

		static void WaitFor(Func<bool> condition, string what)
		{
			// Polls up to 300 times at 100 ms, about 30 seconds, then asserts once more with the
			// message.
			for (int i = 0; i < 300 && !condition(); i++)
			{
				Thread.Sleep(100);
			}
			Assert.True(condition(), what);
		}

		string TraceFile
		{
			// The service writes this relative name in its working folder, which is dir.
			get { return Path.Combine(dir, "C:\\POS\\Log\\oposgw.POSService.POSService.out"); }
		}

		string Trace()
		{
			// ReadWrite sharing lets the file be read while the service still holds it open for
			// writing.
			using (var reader = new StreamReader(new FileStream(TraceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				return reader.ReadToEnd();
			}
		}

		static void AssertActivates(Type device, string url)
		{
			// The UrlAttribute makes this a client-activated object created in the service.
			// ToString runs there and must report the device type.
			object proxy = Activator.CreateInstance(device, null, new object[] { new UrlAttribute(url) });
			Assert.True(RemotingServices.IsTransparentProxy(proxy));
			Assert.Equal(device.FullName, proxy.ToString());
		}

		/// <summary>
		/// A client's own object handed to a device, here to Equals, reaches the service as an ObjRef,
		/// which the service does not deserialize.
		/// </summary>
		static void AssertRefusesClientObject(string url)
		{
			object proxy = Activator.CreateInstance(typeof(Scale), null, new object[] { new UrlAttribute(url) });
			// Equals on a proxy is a remote call, and this argument is passed by reference.
			Assert.Throws<SecurityException>(() => proxy.Equals(new ClientObject()));
		}

		class ClientObject : MarshalByRefObject
		{
		}

		Process StartConsole(params string[] environment)
		{
			// The "debug" argument runs the service in the console, and the test waits until all
			// devices are registered.
			var process = Start("mono", "\"" + Exe + "\" debug", environment);
			WaitFor(() => Output.Contains(Registered), "devices registered: " + Output);
			return process;
		}

		void StopConsole(Process process)
		{
			// An empty line acts as Enter, which ends console mode within 20 seconds.
			process.StandardInput.WriteLine();
			Assert.True(process.WaitForExit(20000), Output);
			Assert.Contains("Master thread has destroyed the JVM.", Output);
		}

		[Fact]
		public void ConsoleModeServesEveryDeviceOverTcpAndIpcUntilEnter()
		{
			var process = StartConsole();
			Assert.Contains("IpcChannel = True", Output);
			foreach (Type device in Devices)
			{
				AssertActivates(device, TcpUrl);
			}
			// Over IPC only one device is checked.
			AssertActivates(typeof(Scale), IpcUrl);
			AssertRefusesClientObject(TcpUrl);
			AssertRefusesClientObject(IpcUrl);
			StopConsole(process);
		}

		[Fact]
		public void ForceTcpOpensNoIpcChannel()
		{
			var process = StartConsole("AIP_OPOS_FORCE_TCP", "on");
			Assert.Contains("IpcChannel = False", Output);
			// With TCP forced, nothing listens on the IPC name, so any exception is accepted.
			Assert.ThrowsAny<Exception>(() => Activator.CreateInstance(typeof(MSR), null, new object[] { new UrlAttribute(IpcUrl) }));
			AssertActivates(typeof(MSR), TcpUrl);
			StopConsole(process);
		}

		[Fact]
		public void ServiceModeStopsOnSigterm()
		{
			string lockFile = Path.Combine(dir, "POSService.lock");
			// The launcher is waited on, and the running service is then found through the pid in
			// the lock file. The trace is switched on because its registration line is looked for
			// in the file, not on the console.
			Start("mono-service", "-l:" + lockFile + " \"" + Exe + "\"", "AIP_OPOS_TRACE_ALL", "ON").WaitForExit();
			WaitFor(() => File.Exists(TraceFile) && Trace().Contains(Registered), "devices registered: " + Output);
			AssertActivates(typeof(CashDrawer), TcpUrl);
			string pid = File.ReadAllText(lockFile).Trim();
			// kill with no signal option sends SIGTERM.
			Start("kill", pid).WaitForExit();
			// On Linux, /proc/<pid> disappears when the process ends.
			WaitFor(() => !Directory.Exists("/proc/" + pid), "service ended");
			string trace = Trace();
			Assert.Contains("POSService OPOSSDI CMVC Release=opossdi1.12.1 Level=01", trace);
			Assert.Contains("Service is stopped.", trace);
		}

		[Fact]
		public void InstallUtilRunsProjectInstaller()
		{
			// installutil takes an argument that starts with '/' for an option, so it is given
			// the assembly's name in its own folder.
			foreach (string file in new[] { Exe, typeof(Logger).Assembly.Location })
			{
				// The assembly holding Logger is copied beside POSService.exe in the same folder.
				File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
			}
			string installUtil = Path.Combine(MonoDir, "installutil.exe");
			var install = Start("mono", "\"" + installUtil + "\" POSService.exe");
			Assert.True(install.WaitForExit(60000));
			// Exit code 0 means installutil finished without error; uninstall must succeed the
			// same way.
			Assert.Equal(0, install.ExitCode);
			var uninstall = Start("mono", "\"" + installUtil + "\" /u POSService.exe");
			Assert.True(uninstall.WaitForExit(60000));
			Assert.Equal(0, uninstall.ExitCode);
			string steps = Output;
			// These installer step names must appear in the combined output of both runs.
			Assert.Contains("OnBeforeInstall", steps);
			Assert.Contains("OnCommitted", steps);
			Assert.Contains("OnAfterUninstall", steps);
		}
	}
}
