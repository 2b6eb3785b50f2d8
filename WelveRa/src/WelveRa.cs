/*
 * Hosts the licensing server as a service on either the .NET Framework or Mono. The constructor
 * picks the log sink once: the Windows Application event log, or a static Log method bound by
 * reflection from a DLL beside the executable under Mono. OnStart reads the license set from a
 * platform-specific path and checks host and bind settings, stopping with exit code -1 on any
 * failure, then runs the listener on its own thread. OnStop tells that listener to stop.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using Tracealyzer.Licensing.Server;
using System.IO;
using System.Reflection;

namespace WelveRa
{
    public partial class WelveRa : ServiceBase
    {
        private Action<string> monoLog;        
        private Thread serverThread;
        ListenerThread listenerThread;

        bool runningOnMono = false;

        public WelveRa()
        {
            InitializeComponent();

            // Mono defines a Mono.Runtime type; on the .NET Framework this lookup yields null.
            runningOnMono = Type.GetType("Mono.Runtime") != null;
                                    
            if (!runningOnMono)
            {
                // Turns off the built-in start and stop entries, so only LogEntry writes to the
                // log.
                this.AutoLog = false;

                eventLog = new System.Diagnostics.EventLog();
                // The source must be registered before WriteEntry can use it; once created, it is
                // reused on later starts.
                if (!System.Diagnostics.EventLog.SourceExists("WelveRa"))
                {
                    System.Diagnostics.EventLog.CreateEventSource("WelveRa", "Application");
                }
                if (eventLog != null)
                {
                    eventLog.Source = "WelveRa";
                    eventLog.Log = "Application";
                }
            }
            else
            {
                // Load library dynamically under Mono
                String assemblyFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                string pluginPath = Path.Combine(assemblyFolder, "DorvirioLM.Mono.dll");

                Assembly assembly = Assembly.LoadFile(pluginPath);

                Type classType = assembly.GetType("DorvirioLM.Mono.LogHelper");

                MethodInfo methodInfo = classType.GetMethod("Log", BindingFlags.Static | BindingFlags.Public);
                // Binds the static Log(string) method once, so LogEntry calls it as a plain
                // delegate instead of through reflection each time.
                monoLog = (Action<string>) Delegate.CreateDelegate(typeof(Action<string>), null, methodInfo);
            }
        }

        protected override void OnStart(string[] args)
        {
            LogEntry("[INFO] Starting DorvirioLM service.");

            listenerThread = new ListenerThread();
            // Routes listener messages through the same sink and severity mapping as the service's
            // own messages.
            listenerThread.LogEntry += (str => { LogEntry(str); });
            LicenseSetParser setparser = new LicenseSetParser();

            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorvirioLM", "LicenseSet.xml");
            if (runningOnMono)
                filePath = "/var/lib/DorvirioLM/LicenseSet.xml";
            

            // Each failed check logs an error, sets ExitCode to -1 and stops the service before
            // any server thread starts.
            if (!File.Exists(filePath))
            {
                LogEntry(String.Format("[ERROR] Could not find license file at {0}, exiting.", filePath));
                this.ExitCode = -1;
                this.Stop();
                return;
            }

            LicenseSet licenseSet = setparser.ParseFile(filePath);

            if (!licenseSet.HostData.VerifyHost())
            {
                LogEntry(String.Format("[ERROR] Could not verify server name."));
                this.ExitCode = -1;
                this.Stop();
                return;
            }

            if (!licenseSet.HostData.VerifyBind())
            {
                LogEntry(String.Format("[ERROR] Could not bind to specified interface."));
                this.ExitCode = -1;
                this.Stop();
                return;
            }            

            // Running the listener on a separate thread lets OnStart return promptly to the
            // service controller.
            serverThread = new Thread(() =>
            {
                listenerThread.Start(licenseSet);
            });
            serverThread.Start();
            
        }

        private void LogEntry(String str)
        {
            if (runningOnMono)
            {
                monoLog(str);
            }
            else
            {
                EventLogEntryType eventType = EventLogEntryType.Information;
                
                // Severity comes from the message prefix: "[ERROR] ..." maps to Error, "[WARN]
                // ..." to Warning, and anything else, including "[INFO] ...", to Information.
                if (str.StartsWith("[ERROR]"))
                {
                    eventType = EventLogEntryType.Error;
                }
                else if (str.StartsWith("[WARN]"))
                {
                    eventType = EventLogEntryType.Warning;
                }

                if (eventLog != null)
                {
                    eventLog.WriteEntry(str, eventType);
                }
            }
        }       

        protected override void OnStop()
        {
            LogEntry("[INFO] Stopping DorvirioLM service.");
      
            listenerThread.Stop();         
        }
    }
}
