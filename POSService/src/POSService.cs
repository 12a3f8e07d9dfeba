/*
 * Runs as a Windows service, or as a console program when given arguments, that hosts device
 * objects for remote callers. OnStart starts a worker thread that loads a Java VM through native
 * calls. The thread then registers an optional IPC channel and a TCP channel on port 8051, and
 * publishes the device types as client-activated remoting types. It then blocks on a stop event
 * that OnStop sets. After that it unregisters the channels and destroys the VM, while OnStop waits
 * up to five seconds for it to finish. ProjectInstaller registers the executable as a service
 * running under LocalSystem.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using System.Threading;
using ibm.pos.serviceobjects;

namespace POSService
{
	/// <summary>
	/// OPOSSDI Service for full domain interal support.
	/// Now with Remote POS Printer Support.
	/// </summary>
	public class POSService : System.ServiceProcess.ServiceBase
	{
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Stays null unless a runtime type named IpcChannel was found and created, so the error
        /// path checks it for null before unregistering.
        /// </summary>
        protected System.Runtime.Remoting.Channels.IChannel theChannelIPC = null;
        protected System.Runtime.Remoting.Channels.IChannel theChannelTCP = null;
        /// <summary>
        /// Worker that owns the Java VM for the life of the service; a new one is created on each
        /// OnStart.
        /// </summary>
        private System.Threading.Thread jvmMasterThread = null;
        /// <summary>
        /// Manual-reset, so once OnStop sets it, it stays signalled until OnStart resets it; the
        /// worker's WaitOne returns at once for any later wait.
        /// </summary>
        private System.Threading.ManualResetEvent jvmMasterStopEvent = null;
        /// <summary>
        /// Signalled by the worker once the channels and types are registered, or when any of its
        /// setup or shutdown steps fails.
        /// </summary>
        private System.Threading.AutoResetEvent jvmThreadRunningEvent = null;
        /// <summary>
        /// Created in the constructor so every later method can log; each write is guarded by
        /// isActive().
        /// </summary>
        private TraceLogger traceLogger = null;

        #region DLL Import Declarations

        /// <summary>
        /// Native entry point that starts the Java VM with the given class path and library path
        /// strings, marshalled as ANSI.
        /// </summary>
        [DllImport ("JNIBridge.dll", CharSet=System.Runtime.InteropServices.CharSet.Ansi) ]
        static extern bool InitializeJVM ( [In] String ClassPath, [In] String LibraryPath );

        /// <summary>
        /// Native entry point that tears down the Java VM; the worker calls it on normal shutdown
        /// and after a setup failure that is not a RemotingException.
        /// </summary>
        [DllImport ("JNIBridge.dll", CharSet=System.Runtime.InteropServices.CharSet.Ansi) ]
        static extern bool DestroyJavaVM ();

        #endregion

        /// <summary>
        /// Builds the designer components and the two events first, then the trace logger, so both
        /// exist before Main calls OnStart.
        /// </summary>
        public POSService()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

            traceLogger = new TraceLogger();
            traceLogger.InitializeTrace();

            if (traceLogger.isActive())
            {
                // The version string is built only when tracing is active, because it is used only
                // in the trace line.
                String version = GetVersion();
                traceLogger.Write(TraceLevel.Verbose, "POSService", String.Format("POSService OPOSSDI CMVC {0}", version));
                traceLogger.Write(TraceLevel.Verbose, "POSService", String.Format("POSService using .NET CLR {0} under {1} ({2})", Environment.Version, 
                    Environment.OSVersion.ToString(), Environment.OSVersion.Version.ToString() ));
            }
        }

        /// <summary>
        /// Splits the embedded constant on commas and builds "Release=&lt;third part&gt;" plus "
        /// Level=&lt;fourth part&gt;" when a fourth part exists. For example, "a, b, c, d" yields
        /// "Release=c Level=d", and a string with fewer than three parts yields an empty string.
        /// </summary>
        private string GetVersion()
        {
            const string CVS = "POSLIBRARY/ServiceObjects/POSService/POSService.cs, OPOSSDI.Service, opossdi1.12.1, 01";
            string version = string.Empty;

            if (CVS != null  &&  CVS.Trim().Length > 0)
            {
                string[] list = CVS.Split(',');
                if (list.Length >= 3)
                {
                    version = "Release=" + list[2].Trim();
                    if (list.Length >= 4)
                    {
                        version += String.Format(" Level={0}", list[3].Trim());
                    }
                }
            }
            return version;
        }

		/// <summary>
		/// The main entry point for the process
		/// </summary>
		static void Main(string[] args)
		{
            // With no arguments the process is started by the service control manager. Any
            // argument switches to console mode, and the arguments go straight to OnStart.
            if (args.Length == 0)
            {
                // Run as service ...
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new POSService() };
                ServiceBase.Run(ServicesToRun);
            }
            else
            {
                // Run as executable ... for debug only.

                POSService Service = new POSService();
                Service.OnStart(args);
                System.Console.WriteLine("Press Enter key to stop.");
                // Console input is line-buffered, so Read returns only after Enter is pressed, and
                // the service then stops through the same OnStop path.
                System.Console.Read();
                Service.OnStop();
            }
		}

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // POSService
            // 
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "POSService";

            this.jvmMasterStopEvent = new System.Threading.ManualResetEvent(false);
            this.jvmThreadRunningEvent = new System.Threading.AutoResetEvent(false);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Only managed components are released here; the native Java VM is destroyed by the
            // worker thread, not by Dispose.
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Worker body. It initialises the VM, registers channels and device types, signals the
        /// running event, waits for the stop event, then unregisters the channels and destroys the
        /// VM. Each failure path logs the error and signals the running event so nothing waits on
        /// it forever.
        /// </summary>
        private void MasterThreadStart()
        {
            if (traceLogger.isActive())
            {
                traceLogger.Write(TraceLevel.Verbose, "MasterThreadStart", "Starting Master Thread");
            }

            System.Console.WriteLine("Master thread is starting.");
            try
            {
                System.Text.StringBuilder classPathBuilder = new System.Text.StringBuilder();
                System.Text.StringBuilder libraryPathBuilder = new System.Text.StringBuilder();
                
                // Class path puts the current directory first, then the classpath variable. With
                // current directory C:\svc and no classpath variable, the null value appends
                // nothing, giving "C:\svc;".
                classPathBuilder.Append(Environment.CurrentDirectory);
                classPathBuilder.Append(";");
                classPathBuilder.Append(Environment.GetEnvironmentVariable("classpath"));

                // Library path is the reverse: the path variable first, then the current
                // directory, so native libraries on the system path are found before local ones.
                libraryPathBuilder.Append(Environment.GetEnvironmentVariable("path"));
                libraryPathBuilder.Append(";");
                libraryPathBuilder.Append(Environment.CurrentDirectory);

                // The Boolean result is not checked, so the worker goes on to register channels
                // whatever the VM start returns.
                InitializeJVM(classPathBuilder.ToString(), libraryPathBuilder.ToString());

                try
                {
                    // This provider pair belongs to the TCP channel; the IPC branch builds its own
                    // pair so the two channels do not share sink providers.
                    System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider serverChannelSinkProvider = 
                        new System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider();
                    serverChannelSinkProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;

                    System.Runtime.Remoting.Channels.BinaryClientFormatterSinkProvider clientChannelSinkProvider = 
                        new System.Runtime.Remoting.Channels.BinaryClientFormatterSinkProvider();

                    System.Collections.IDictionary ipcProps = new System.Collections.Hashtable();
                    System.Collections.IDictionary tcpProps = new System.Collections.Hashtable();

                    bool hasIpcChannel = false;
                    String forceTCP = Environment.GetEnvironmentVariable("AIP_OPOS_FORCE_TCP");
                    // The comparison ignores case, so "on" or "On" also forces TCP only; an unset
                    // variable leaves IPC detection enabled.
                    if (forceTCP != null && String.Compare(forceTCP, "ON", true) == 0)
                    {
                        //FORCE TCP
                        hasIpcChannel = false;
                        Console.WriteLine("AIP_OPOS_FORCE_TCP is ON");
                        if (traceLogger.isActive())
                        {
                            traceLogger.Write(TraceLevel.Verbose, "POSPrinterSO", "AIP_OPOS_FORCE_TCP is ON");
                        }
                    }
                    else
                    {
                        //DETECT IPC
                        foreach (System.Type ChannelType in typeof (TcpChannel).Assembly.GetTypes() )
                        {
                            // The IPC type is looked up by name in the assembly that holds
                            // TcpChannel and created through reflection. If no type of that name
                            // exists, the loop ends with hasIpcChannel still false and only TCP is
                            // used.
                            if(ChannelType.Name.Equals("IpcChannel"))
                            {
                                hasIpcChannel = true;
                                // The port name is the name local clients use to reach this IPC
                                // endpoint.
                                ipcProps["portName"] = "POSService";
                                try
                                {
                                    // Any exception from the group lookup falls back to the
                                    // literal group name "Everyone".
                                    ipcProps["authorizedGroup"] = SID.getRegionalEveryoneFromSID();
                                }
                                catch (Exception)
                                {
                                    Console.WriteLine("Assuming \"Everyone\" ....");
                                    ipcProps["authorizedGroup"] = "Everyone";
                                }
                                Console.WriteLine("getRegionaleEveryoneFromSID = {0}", ipcProps["authorizedGroup"]);
                                // The filter level is set both in the channel properties and on
                                // the server formatter provider passed to the constructor.
                                ipcProps["typeFilterLevel"]= "Low";

                                System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider serverFormatSinkProvider = 
                                    new System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider();
                                serverFormatSinkProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;

                                System.Runtime.Remoting.Channels.BinaryClientFormatterSinkProvider clientFormatSinkProvider = 
                                    new System.Runtime.Remoting.Channels.BinaryClientFormatterSinkProvider();
                                if (traceLogger.isActive())
                                {
                                    traceLogger.Write(TraceLevel.Verbose, "MasterThreadStart", "Registering IPC Channel ...");
                                }
                                object[] args = {ipcProps, clientFormatSinkProvider, serverFormatSinkProvider};
                                // The argument order must match the IpcChannel constructor that
                                // takes a property dictionary, a client sink provider and a server
                                // sink provider, or CreateInstance throws.
                                theChannelIPC = (System.Runtime.Remoting.Channels.IChannel) Activator.CreateInstance(ChannelType, args);
                                ChannelServices.RegisterChannel(theChannelIPC, false);
                                if (traceLogger.isActive())
                                {
                                    traceLogger.Write( TraceLevel.Verbose, "MasterThreadStart", "IPC Channel registered...");
                                }
                                // Stops the scan after the first match, so at most one IPC channel
                                // is registered.
                                break;
                            }
                        }
                    }
                    Console.WriteLine("IpcChannel = {0}", hasIpcChannel);
                    if (traceLogger.isActive())
                    {
                        traceLogger.Write(TraceLevel.Verbose, "IpcChannel State", hasIpcChannel.ToString() + " - ForceTCP = " + forceTCP );
                    }

                    // The TCP channel is registered in every case, even when IPC is available, so
                    // remote machines can always connect on port 8051.
                    tcpProps["port"] = 8051;

                    theChannelTCP = new System.Runtime.Remoting.Channels.Tcp.TcpChannel(tcpProps, 
                        clientChannelSinkProvider, serverChannelSinkProvider);
                    ChannelServices.RegisterChannel(theChannelTCP, false);

                    System.Console.WriteLine("Master thread is registering devices...");

                    // The application name must be set before the types are registered; it becomes
                    // part of the activation address that clients use.
                    System.Runtime.Remoting.RemotingConfiguration.ApplicationName = "IBMPOSServices";
                    // Each registration makes the type client-activated, so each client activation
                    // creates its own server-side instance rather than sharing a singleton.
                    System.Runtime.Remoting.RemotingConfiguration.RegisterActivatedServiceType(typeof(ibm.pos.serviceobjects.POSPrinter));
                    System.Runtime.Remoting.RemotingConfiguration.RegisterActivatedServiceType(typeof(ibm.pos.serviceobjects.FiscalPrinter));
                    System.Runtime.Remoting.RemotingConfiguration.RegisterActivatedServiceType(typeof(ibm.pos.serviceobjects.MSR));
                    System.Runtime.Remoting.RemotingConfiguration.RegisterActivatedServiceType(typeof(ibm.pos.serviceobjects.POSKeyboard));
                    System.Runtime.Remoting.RemotingConfiguration.RegisterActivatedServiceType(typeof(ibm.pos.serviceobjects.MotionSensor));
                    System.Runtime.Remoting.RemotingConfiguration.RegisterActivatedServiceType(typeof(ibm.pos.serviceobjects.MICR));
                    System.Runtime.Remoting.RemotingConfiguration.RegisterActivatedServiceType(typeof(ibm.pos.serviceobjects.CheckScanner));
                    System.Runtime.Remoting.RemotingConfiguration.RegisterActivatedServiceType(typeof(ibm.pos.serviceobjects.CashDrawer));
                    System.Runtime.Remoting.RemotingConfiguration.RegisterActivatedServiceType(typeof(ibm.pos.serviceobjects.Scanner));
                    System.Runtime.Remoting.RemotingConfiguration.RegisterActivatedServiceType(typeof(ibm.pos.serviceobjects.ToneIndicator));
                    System.Runtime.Remoting.RemotingConfiguration.RegisterActivatedServiceType(typeof(ibm.pos.serviceobjects.HardTotals));
                    System.Runtime.Remoting.RemotingConfiguration.RegisterActivatedServiceType(typeof(ibm.pos.serviceobjects.LineDisplay));
                    System.Runtime.Remoting.RemotingConfiguration.RegisterActivatedServiceType(typeof(ibm.pos.serviceobjects.Keylock));
                    System.Runtime.Remoting.RemotingConfiguration.RegisterActivatedServiceType(typeof(ibm.pos.serviceobjects.Scale));

                    System.Console.WriteLine("Master thread has registered all devices.");
                    if (traceLogger.isActive())
                    {
                        traceLogger.Write(TraceLevel.Verbose, "MasterThreadStart", "Master thread has registered all devices.");
                    }
                    System.Console.WriteLine("Master thread is maintaining the JVM and awaiting destruction.");
                    if (traceLogger.isActive())
                    {
                        traceLogger.Write(TraceLevel.Verbose, "MasterThreadStart", "Master thread is maintaining the JVM and awaiting destruction.");
                    }

                    // Signals readiness, then parks this thread on the stop event, which keeps the
                    // Java VM alive for as long as the service runs.
                    jvmThreadRunningEvent.Set();
                    jvmMasterStopEvent.WaitOne();

                    try
                    {
                        Console.WriteLine("Master thread is stopping...");
                        if (traceLogger.isActive())
                        {
                            traceLogger.Write(TraceLevel.Verbose, "MasterThreadStart", "Master thread is stopping...");
                        }
                        // TCP is unregistered first; IPC follows only when it was created, because
                        // theChannelIPC is null otherwise.
                        ChannelServices.UnregisterChannel(theChannelTCP);
                        if (hasIpcChannel)
                        {
                            ChannelServices.UnregisterChannel(theChannelIPC);
                            if (traceLogger.isActive())
                            {
                                traceLogger.Write(TraceLevel.Verbose, "MasterThreadStart", "IPC Channel was unregistered");
                            }
                        }
                        System.Console.WriteLine("Master thread has revoked the channel.");
                        if (traceLogger.isActive())
                        {
                            traceLogger.Write(TraceLevel.Verbose, "MasterThreadStart", "Master thread has revoked the channel.");
                        }
                        // The VM is destroyed only after both channels are gone, so no remoting
                        // call can arrive once it is down.
                        DestroyJavaVM();
                        System.Console.WriteLine("Master thread has destroyed the JVM.");
                    }
                    catch (Exception Ex)
                    {
                        if (traceLogger.isActive())
                        {
                            traceLogger.Write(TraceLevel.Error, "MasterThreadStart", "Exception while stopping after jvmMasterStopEvent.WaitOne()");
                            traceLogger.Write(TraceLevel.Error, "MasterThreadStart", Ex.Message);
                            traceLogger.Write(TraceLevel.Error, "MasterThreadStart", Ex.StackTrace);
                            traceLogger.Write(TraceLevel.Error, "MasterThreadStart", "Target Site: " + Ex.TargetSite);
                        }
                        // An exception during shutdown may skip DestroyJavaVM; it is only logged,
                        // and the event is signalled.
                        jvmThreadRunningEvent.Set();
                    }
                }
                catch (RemotingException ex)
                {
                    // A RemotingException during registration is logged and signals the running
                    // event, but does not unregister channels or destroy the VM here.
                    if (traceLogger.isActive())
                    {
                        traceLogger.Write(TraceLevel.Error, "MasterThreadStart", "Exception while Registering TCP/IPC Channel [RemotingException] !!!");
                        traceLogger.Write(TraceLevel.Error, "MasterThreadStart", ex.Message);
                        traceLogger.Write(TraceLevel.Error, "MasterThreadStart", ex.StackTrace);
                        traceLogger.Write(TraceLevel.Error, "MasterThreadStart", "Target Site: " + ex.TargetSite);
                    }
                    jvmThreadRunningEvent.Set();
                }
                catch (Exception e)
                {
                    if (traceLogger.isActive())
                    {
                        traceLogger.Write(TraceLevel.Error, "MasterThreadStart", "Exception while Registering TCP/IPC Channel");
                        traceLogger.Write(TraceLevel.Error, "MasterThreadStart", e.Message);
                        traceLogger.Write(TraceLevel.Error, "MasterThreadStart", e.StackTrace);
                        traceLogger.Write(TraceLevel.Error, "MasterThreadStart", "Target Site: " + e.TargetSite);
                    }
                    Console.WriteLine("Error:  Exception while Registering TCP/IPC Channel: " + e.Message);
                    // Undoes a completed IPC registration and destroys the VM, so a failure after
                    // VM start does not leave it running.
                    if (theChannelIPC != null)
                    {
                        ChannelServices.UnregisterChannel(theChannelIPC);
                    }
                    DestroyJavaVM();
                    jvmThreadRunningEvent.Set();
                }
            }
            catch (Exception exp)
            {
                // Reached when an exception escapes VM start or path building; details go to the
                // console as well as the trace.
                Console.WriteLine("Error:  Exception in master thread.");
                Console.WriteLine("Message: " + exp.Message);
                Console.WriteLine("Stack Trace: " + exp.StackTrace );
                Console.WriteLine("Target Site: " + exp.TargetSite );
                Console.WriteLine("Inner Exception: " + exp.InnerException );
                Console.WriteLine("Source: " + exp.Source );

                if (traceLogger.isActive())
                {
                    traceLogger.Write(TraceLevel.Error, "MasterThreadStart", "Exception while Initializing JVM and gathering Environment Vars");
                    traceLogger.Write(TraceLevel.Error, "MasterThreadStart", exp.Message);
                    traceLogger.Write(TraceLevel.Error, "MasterThreadStart", exp.StackTrace);
                    traceLogger.Write(TraceLevel.Error, "MasterThreadStart", "Target Site: " + exp.TargetSite);
                }
                jvmThreadRunningEvent.Set();
            }
        }

		/// <summary>
		/// Set things in motion so your service can do its work.
		/// </summary>
		protected override void OnStart(string[] args)
		{
            Console.WriteLine("Starting Service ....");
            if (traceLogger.isActive())
            {
                traceLogger.Write(TraceLevel.Verbose, "OnStart", "Starting Service....");
            }

            // The reset is needed because the stop event is manual-reset. After a previous OnStop
            // it would still be signalled, and a new worker would stop at once.
            jvmMasterStopEvent.Reset();
            jvmMasterThread = new System.Threading.Thread(new ThreadStart(MasterThreadStart));
            // OnStart returns without waiting for the worker, so registration finishes in the
            // background after the service reports started.
            jvmMasterThread.Start();
            Console.WriteLine("Service is started.");
            if (traceLogger.isActive())
            {
                traceLogger.Write(TraceLevel.Verbose, "OnStart", "Service is started.");
            }
		}
 
		/// <summary>
		/// Stop this service.
		/// </summary>
		protected override void OnStop()
		{
            Console.WriteLine("Service is stopping ...");
            if (traceLogger.isActive())
            {
                traceLogger.Write(TraceLevel.Verbose, "OnStop", "Service is stopping ...");
            }

            // Wakes the worker from WaitOne so it runs its shutdown steps.
            jvmMasterStopEvent.Set();
            // Waits at most 5000 ms. If the worker has not finished by then, the reference is
            // dropped anyway and the thread keeps running its shutdown.
            jvmMasterThread.Join(5000);
            jvmMasterThread = null;

            Console.WriteLine("Service is stopped.");
            if (traceLogger.isActive())
            {
                traceLogger.Write(TraceLevel.Verbose, "OnStop", "Service is stopped.");
            }
		}
	}

    /// <summary>
    /// RunInstaller lets installation tools find this class and install the service described
    /// below.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        /// <summary>
        /// Sets the account the service process runs under.
        /// </summary>
        private ServiceProcessInstaller serviceProcessInstaller1;
        /// <summary>
        /// Sets the name the service is installed under.
        /// </summary>
        private ServiceInstaller serviceInstaller1;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// All installer settings are applied in InitializeComponent, which runs when the installer
        /// is constructed.
        /// </summary>
        public ProjectInstaller()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Same dispose pattern as the service class: designer components are released only
            // when disposing is true.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = "IBM OPOS Device Services";
            this.Installers.AddRange(new Installer[] {
                                                         this.serviceProcessInstaller1,
                                                         this.serviceInstaller1});

        }

        #endregion
    }
}
