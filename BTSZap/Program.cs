/*
 * Removes a BizTalk application from the group named on the command line. Main calls Run, which
 * parses the arguments and, after an optional keypress confirmation, calls UnInstall. UnInstall
 * runs these steps in a fixed order: optional registry auto-detection, connecting to the group,
 * finding the application, an optional MSI uninstall on every server, stop, optional MSI export,
 * assembly removal on every server, deletion and host instance restart. The steps share state
 * through the Program fields and the static Arguments.Current settings. A failing step ends the
 * process with a negative exit code, while a failure on one server is logged and the loop moves
 * on.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Threading;
using Microsoft.BizTalk.ApplicationDeployment;
using Microsoft.BizTalk.ApplicationDeployment.Engine;
using Microsoft.BizTalk.ExplorerOM;
using System.IO;
using System.Diagnostics;
using System.Management;
using BTSZap.Properties;
using Microsoft.Win32;
using System.Linq;

namespace BTSZap
{
    internal class Program
    {
        /// <summary>
        /// ExplorerOM view of the target application, set by AccessApp; StopApp uses it to stop the
        /// application.
        /// </summary>
        private Microsoft.BizTalk.ExplorerOM.Application app;
        /// <summary>
        /// Set only after AccessGroup has read from the catalog successfully, so later steps never
        /// see a catalog whose connection failed.
        /// </summary>
        private BtsCatalogExplorer catalogExplorer;
        private Group grp;
        /// <summary>
        /// Deployment view of the same application. BackupApp, UnGAC and DeleteApp use it, so it
        /// must stay valid until DeleteApp removes it.
        /// </summary>
        private Microsoft.BizTalk.ApplicationDeployment.Application grpApp;

        #region "Break "
        /// <summary>
        /// Because of the Conditional attribute, calls to this method and its overload are removed
        /// from builds compiled without the DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        void Break()
        {
        }

        [Conditional("DEBUG")]
        void Break(string s)
        {
            // Saves the current colour so it can be restored after the blue prompt, even if
            // CancelableConfirm is waiting on a key.
            ConsoleColor bk = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.Write("break: " + s +" ...");
            CancelableConfirm();
            Console.WriteLine();
            Console.ForegroundColor = bk;
        }
        #endregion

        #region Helper
        /// <summary>
        /// Blocks until the user presses Enter or Escape and ignores every other key. Enter returns
        /// to the caller; Escape prints the cancel message and exits with code -2.
        /// </summary>
        void CancelableConfirm()
        {
            ConsoleKey key;
            do
            {
                // ReadKey(true) hides the key, so the ignored keys leave nothing on the console.
                key = Console.ReadKey(true).Key;
            }
            while (key != ConsoleKey.Escape && key != ConsoleKey.Enter);
            if (key == ConsoleKey.Escape)
            {
                Console.WriteLine(Resources.msgCanceled);
                Environment.Exit(-2);
            }
        }
        /// <summary>
        /// Entry logic. With no arguments, or a single argument found in the text "/?,-?" (for
        /// example "/?" or "-?"), it prints the argument help and exits with 0. Otherwise it parses
        /// the arguments, prints the resulting configuration and runs UnInstall, first waiting for
        /// Enter unless NoConfirmation is set.
        /// </summary>
        void Run(string[] args)
        {
            Console.WriteLine("BTSZAP : a utility to remove a BizTalk application");
            Console.WriteLine("Developed by Jean Dupont");
            Console.WriteLine("web site : www.tools.example");
            // Sets the culture before any localized resource is read below, so messages follow the
            // current thread culture.
            Resources.Culture = Thread.CurrentThread.CurrentCulture;
            if (args.Length == 0 || ((args.Length ==1) && ("/?,-?".Contains(args[0]))))
            {
                Console.WriteLine(Arguments.GetArgumentsDescrition());
                Environment.Exit(0);
            }
            
            Arguments.Init(args);
            // StopOnError exits only when HaltOnError is set; otherwise execution continues into
            // the configuration printout.
            if (Arguments.Current.Error)
            {
                StopOnError(Arguments.Current.ErrorReason);
            }
            Console.WriteLine(Arguments.Current.GetConfigurationDescription());
            if (!Arguments.Current.NoConfirmation)
            {
                Console.WriteLine(Resources.msgConfirmLaunch, Arguments.Current.ApplicationName);
                CancelableConfirm();
                UnInstall();
            }
            else
            {
                UnInstall();
            }
        }
        
        /// <summary>
        /// Prints the reason in red, then the usage syntax built from the executing assembly's
        /// name, then the argument list. It exits with -1 only when HaltOnError is set.
        /// </summary>
        void StopOnError(string p)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(p);
            Console.WriteLine();
            string fileName = Assembly.GetExecutingAssembly().GetName().Name;
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(String.Format("Syntaxe : {0} Argument1:Value1 Argument2:Value2  ",fileName));
            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine(Arguments.GetArgumentsDescrition());
            if (Arguments.Current.HaltOnError)
            {
                Environment.Exit(-1);
            }
        }
        #endregion

        #region Pre Operations
        /// <summary>
        /// Every fatal step routes through here, so the process exit code identifies the step: -100
        /// connection, -101 application lookup, -202 backup, -203 stop or delete, -204 instance
        /// termination, -205 server list.
        /// </summary>
        void Error(int code)
        {
            Environment.Exit(code);
        }

        /// <summary>
        /// Reads the management database name and server from the BizTalk administration registry
        /// key. Registry.GetValue returns the supplied default when the value name is missing, so
        /// any setting already given is kept in that case. A failure here, such as a non-string
        /// value breaking the cast, only logs a warning and the run continues with the current
        /// settings.
        /// </summary>
        void AutoDetection()
        {
            Log.WriteStartInformation(Resources.msgTryAutoDetect);
            try
            {
                Arguments.Current.ManagementDatabase = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\BizTalk Server\3.0\Administration", "MgmtDBName", Arguments.Current.ManagementDatabase);
                Arguments.Current.DatabaseServer = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\BizTalk Server\3.0\Administration", "MgmtDBServer", Arguments.Current.DatabaseServer);
                Log.WriteEndSucess(Resources.msgAutoDetected, Arguments.Current.DatabaseServer, Arguments.Current.ManagementDatabase);
            }
            catch (Exception exc)
            {
                Log.WriteException(exc);
                Log.WriteEndWarning(Resources.msgErrAutoDetected);
            }
        }

        /// <summary>
        /// Builds the Group from the configured server and database, then reads the default
        /// application name to force a catalog query inside the try block. The value itself is not
        /// used.
        /// </summary>
        void AccessGroup()
        {
            Log.WriteStartInformation(Resources.msgTryOpenConnection);
            grp = new Group();
            grp.DBName = Arguments.Current.ManagementDatabase;
            grp.DBServer = Arguments.Current.DatabaseServer;
            try
            {
                String defaultApplicationName = grp.CatalogExplorer.DefaultApplication.Name;
                catalogExplorer = grp.CatalogExplorer;
                Log.WriteEndSucess(Resources.msgConnectionOpened);
            }
            catch (Exception exc)
            {
                Log.WriteException(exc);
                Log.WriteEndError(Resources.errOpeningConnection);
                // Error exits the process, so the return is never reached and catalogExplorer
                // stays unset only in a process that is already ending.
                Error(-100);
                return;
            }
        }

        /// <summary>
        /// Looks up the application by name in both object models. AccessGroup must run first,
        /// because grp and catalogExplorer are read here.
        /// </summary>
        void AccessApp()
        {
            Log.WriteStartInformation(Resources.msgTryAccessApp, Arguments.Current.ApplicationName);
            try
            {
                app = catalogExplorer.Applications[Arguments.Current.ApplicationName];
                grpApp = grp.Applications[Arguments.Current.ApplicationName];
            }
            catch (Exception exc)
            {
                Log.WriteException(exc);
                Log.WriteEndError(Resources.errAppDoesNotExists, Arguments.Current.ApplicationName);
                Error(-101);
                return;
            }
            Log.WriteEndSucess(Resources.msgAppAccessed, Arguments.Current.ApplicationName);
        }
        #endregion

        #region OPerations
        /// <summary>
        /// Both the full and the simple mode stop the application with StopAll and save the
        /// catalog. Full mode then also terminates the application's running instances through an
        /// OperationsGroupProxy, which is disposed by the using block.
        /// </summary>
        void StopApp()
        {
            Log.WriteStartInformation(Resources.msgTryStopApp);
            if (Arguments.Current.FullStop)
            {
                Log.WriteInformation(Resources.msgFullStop);
            }
            else
            {
                Log.WriteInformation(Resources.msgSimpleStop);
            }
            try
            {
                app.Stop(ApplicationStopOption.StopAll);
                // The stop takes effect only once the catalog changes are saved; without this call
                // the application would stay running.
                catalogExplorer.SaveChanges();
                Log.WriteEndSucess(Resources.msgAppStopped);
            }
            catch (Exception exc)
            {
                Log.WriteException(exc);
                Log.WriteEndError(Resources.errStopApp, Arguments.Current.ApplicationName);
                Error(-203);
                return;
            }
            if (Arguments.Current.FullStop)
            {
                Log.WriteInformation(Resources.msgTerminateInstances);
                try
                {
                    using (OperationsGroupProxy operationsGroupProxy = new OperationsGroupProxy(Arguments.Current.DatabaseServer, Arguments.Current.ManagementDatabase))
                    {
                        operationsGroupProxy.TerminateApplicationInstances(Arguments.Current.ApplicationName);
                    }
                }
                catch (Exception exc)
                {
                    Log.WriteException(exc);
                    Log.WriteEndError(Resources.errTerminatingInstances);
                    Error(-204);
                    return;
                }
            }
            Log.UnIndent();
        }

        /// <summary>
        /// Runs only when a backup file path is given. It copies every resource of the application
        /// into a list and exports them all to that MSI file. This must run before DeleteApp, which
        /// removes the application the resources come from.
        /// </summary>
        void BackupApp()
        {
            if (Arguments.Current.BackupMSIFile != null)
            {
                Log.WriteStartInformation(Resources.msgBackup, Arguments.Current.BackupMSIFile);
                try
                {
                    ICollection<Microsoft.BizTalk.ApplicationDeployment.Resource> resources = new List<Microsoft.BizTalk.ApplicationDeployment.Resource>();
                    foreach (Microsoft.BizTalk.ApplicationDeployment.Resource item in grpApp.ResourceCollection)
                    {
                        resources.Add(item);
                    }
                    grpApp.Export(Arguments.Current.BackupMSIFile, resources);
                    Log.WriteEndSucess(Resources.msgMSIFileCreated, Arguments.Current.BackupMSIFile);
                }
                catch (Exception exc)
                {
                    Log.WriteException(exc);
                    Log.WriteEndError(Resources.errCreatingMSI);
                    Error(-202);
                    return;
                }
            }
        }

        /// <summary>
        /// For each resource typed BizTalkAssembly or Assembly, it builds a string of the form
        /// "&lt;display name&gt;,ProcessorArchitecture=&lt;arch&gt;". It then writes the embedded
        /// UG bytes to admin$\UG.exe on each server returned by GetServers and starts UG there
        /// through WMI, once per assembly string.
        /// </summary>
        void UnGAC()
        {
            if (Arguments.Current.UnGAC)
            {
                Log.WriteStartInformation(Resources.msgRemovingGAC);
                StringCollection sources = new StringCollection();
                Log.Indent();
                Log.WriteInformation(Resources.msgListAsm);
                Log.Indent();
                foreach (Microsoft.BizTalk.ApplicationDeployment.Resource ressource in grpApp.ResourceCollection)
                {
                    if ((ressource.ResourceType == "System.BizTalk:BizTalkAssembly") || (ressource.ResourceType == "System.BizTalk:Assembly"))
                    {
                        Log.WriteInformation(Resources.msgFoundAsm, ressource.Luid);
                        try
                        {
                            // Loading the assembly by its Luid gives the real processor
                            // architecture. For example, an MSIL assembly yields "MSIL" from
                            // Enum.GetName. If the load fails, the catch falls back to "msil".
                            Assembly asm = Assembly.Load(ressource.Luid);
                            AssemblyName asmName = asm.GetName();
                            String procname = Enum.GetName(typeof(ProcessorArchitecture), asmName.ProcessorArchitecture);
                            sources.Add(String.Format("{0},ProcessorArchitecture={1}",asmName,procname));
                            Log.WriteSucess(Resources.msgProcArch, procname);
                        }
                        catch
                        {
                            Log.WriteInformation(Resources.errProcArch);
                            sources.Add(String.Format("{0},ProcessorArchitecture=msil", ressource.Luid));
                        }
                    }
                }
                // Two UnIndent calls balance the two Indent calls above, so the server section
                // starts at the original log level.
                Log.UnIndent();
                Log.UnIndent();
                if (sources.Count == 0)
                {
                    Log.WriteInformation(Resources.msgNoAsm, Arguments.Current.ApplicationName);
                }
                else
                {
                    StringCollection servers = null;
                    Log.WriteStartInformation(Resources.msgServerList);
                    try
                    {
                        servers = BiztalkWMIOperations.GetServers(Arguments.Current.DatabaseServer, Arguments.Current.ManagementDatabase);
                        Log.WriteEndSucess(Resources.msgCountServer, servers.Count);
                    }
                    catch (Exception exc)
                    {
                        Log.WriteException(exc);
                        Log.WriteEndError(Resources.errServerList);
                        // Error exits the process, so the loop below never runs with a null server
                        // list.
                        Error(-205);
                    }
                    foreach (string server in servers)
                    {
                        Log.WriteStartInformation(Resources.msgRemoveGACServer, server);
                        try
                        {
                            Log.WriteStartInformation(Resources.msgUploading);
                            // FileMode.Create overwrites any UG.exe left from an earlier run. If
                            // the upload fails, the server is logged and skipped, and no process
                            // is started on it.
                            using (FileStream fs = new FileStream(String.Format(@"\\{0}\admin$\UG.exe", server), FileMode.Create, FileAccess.Write))
                            {
                                fs.Write(Resources.UG, 0, Resources.UG.Length);
                                fs.Close();
                            }
                            Log.WriteEndSucess(Resources.msgUploaded);
                        }
                        catch
                        {
                            Log.WriteEndError(Resources.errUpload, server);
                            continue;
                        }
                        // Process.Create uses this static scope, so it is reset for each server
                        // before its assemblies are handled.
                        ROOT.CIMV2.Process.StaticScope = new ManagementScope(String.Format(@"\\{0}\ROOT\CIMV2", server));
                        foreach (string asmsource in sources)
                        {
                            // The text before the first comma is the simple assembly name, used
                            // only for log messages.
                            string assemblyName = asmsource.Split(new char[] { ',' })[0];
                            Log.WriteStartInformation(Resources.msgRemoveAsm, assemblyName, server);

                            uint startPid;
                            // Double quotes are removed so the whole string can be passed as one
                            // quoted argument. Only the creation result is checked: 0 means the
                            // process started, not that UG succeeded.
                            uint error = ROOT.CIMV2.Process.Create(String.Format("UG \"{0}\"", asmsource.Replace("\"", "")),null,null,out startPid);
                            if (error == 0)
                            {
                                Log.WriteEndSucess(Resources.msgAsmRemoved, assemblyName, server);
                            }
                            else
                            {
                                Log.WriteEndError(Resources.errRemoveAsm, assemblyName, server);
                            }
                        }
                    }
                }
                Log.UnIndent();
                Log.UnIndent();
            }
        }

        /// <summary>
        /// Removes the deployment application from the group and commits the change. Because of
        /// this, BackupApp and UnGAC must run before it, while they can still read grpApp's
        /// resources.
        /// </summary>
        void DeleteApp()
        {
            Log.WriteStartInformation(Resources.msgDeletingApp, Arguments.Current.ApplicationName);
            try
            {
                grp.Applications.Remove(grpApp);
                grp.Commit();
                Log.WriteEndSucess(Resources.msgAppDeleted, Arguments.Current.ApplicationName);
            }
            catch (Exception exc)
            {
                Log.WriteException(exc);
                Log.WriteEndError(Resources.errDeletingApp, Arguments.Current.ApplicationName);
                Error(-203);
            }
        }
        #endregion
        #region Post operations

        /// <summary>
        /// Runs only when the RestartHostInstances setting is on. For each in-process host it calls
        /// the WMI helper and records success or failure, then reports the overall outcome. Full
        /// success needs at least one restart and no error; a mix gives a warning. If there were no
        /// restarts, including when no in-process host exists, an error is logged. A failure
        /// listing the hosts is logged but does not end the run.
        /// </summary>
        void RestartHostInstances()
        {
            bool hasErros = false;
            bool hasRestarted = false;
            if (Arguments.Current.RestartHostInstances)
            {
                Log.WriteStartInformation(Resources.msgRestartingHost);
                try
                {
                    foreach (Host host in catalogExplorer.Hosts)
                    {
                        if (host.Type == HostType.InProcess)
                        {
                            Log.WriteStartInformation(Resources.msgRestartingHInstance, host.Name);
                            try
                            {
                                // The helper receives only the database server and name, not the
                                // host, so the host name here is used only for logging.
                                BiztalkWMIOperations.RestartHostInstances(Arguments.Current.DatabaseServer, Arguments.Current.ManagementDatabase);
                                Log.WriteEndSucess(Resources.msgHInstanceRestsarted, host.Name);
                                hasRestarted = true;
                            }
                            catch (Exception exc)
                            {
                                hasErros = true;
                                Log.WriteException(exc);
                                Log.WriteEndError(Resources.errRestartHInstance, host.Name);
                            }
                        }
                    }
                    if (hasRestarted && !hasErros)
                    {
                        Log.WriteEndSucess(Resources.msgHostRestarted);
                    }
                    else if (hasRestarted)
                    {
                        Log.WriteEndWarning(Resources.msgPartialHostRestart);
                    }
                    else
                    {
                        Log.WriteEndError(Resources.errRestartHost);
                    }
                }
                catch (Exception exc)
                {
                    Log.WriteException(exc);
                    Log.WriteEndError(Resources.errListHost);
                }
            }
        }


        /// <summary>
        /// Runs only when an MSI name is set. It first reduces the name to a bare file name ending
        /// in .msi; for example, "C:\pkg\App.v2.msi" becomes "App.v2.msi". It then asks every
        /// server to uninstall that package and sums up the results the same way
        /// RestartHostInstances does. An empty server list therefore ends in the error message.
        /// </summary>
        void UnInstallMSI()
        {
            if (!String.IsNullOrEmpty(Arguments.Current.MSI))
            {
                Arguments.Current.MSI = Path.GetFileNameWithoutExtension(Arguments.Current.MSI) + ".msi";
                Log.WriteStartInformation(Resources.msgStartUninstallMSI);
                StringCollection servers = null;
                Log.WriteStartInformation(Resources.msgServerList);
                try
                {
                    servers = BiztalkWMIOperations.GetServers(Arguments.Current.DatabaseServer, Arguments.Current.ManagementDatabase);
                    Log.WriteEndSucess(Resources.msgCountServer, servers.Count);
                }
                catch (Exception exc)
                {
                    Log.WriteException(exc);
                    Log.WriteEndError(Resources.errServerList);
                    Error(-205);
                }
                bool hasErros = false;
                bool hasUninstalled = false;
                foreach (var server in servers)
                {
                    Log.WriteStartInformation(Resources.msgStartUninstallMSIServer, server);
                    try
                    {
                        if (BiztalkWMIOperations.UninstallMSI(server, Arguments.Current.MSI))
                        {
                            Log.WriteEndSucess(Resources.msgUnisntallMSIServer, server);
                            hasUninstalled = true;
                        }
                        else
                        {
                            Log.WriteEndError(Resources.errUninstallMSIServer, server);
                            hasErros = true;
                        }
                    }
                    catch (Exception exc)
                    {
                        hasErros = true;
                        Log.WriteException(exc);
                        Log.WriteEndError(Resources.errUninstallMSIServer, server);
                    }
                }
                if (hasUninstalled && !hasErros)
                {
                    Log.WriteEndSucess(Resources.msgUninstallMSI);
                }
                else if (hasUninstalled && hasErros)
                {
                    Log.WriteEndWarning(Resources.msgPartialUnistallMSI);
                }
                else
                {
                    Log.WriteEndError(Resources.errUninstallMSI);
                }
            }
        }

        void UnInstall()
        {
            Log.WriteInformation(Resources.msgStartUninstall,Arguments.Current.ApplicationName);
            if (Arguments.Current.AutoDetectConfig)
            {
                AutoDetection();
            }
            AccessGroup();
            AccessApp();
            // The MSI uninstall runs before the application is stopped and deleted. Every step
            // from here on relies on the fields set by AccessGroup and AccessApp.
            UnInstallMSI();
            StopApp();
            BackupApp();
            UnGAC();
            DeleteApp();
            RestartHostInstances();
        }
        #endregion
        #region Entry point
        /// <summary>
        /// Instance entry point: all state lives in Program fields, so one Program object carries
        /// the run from start to finish.
        /// </summary>
        static void Main(string[] args)
        {
            Program pr = new Program();
            pr.Run(args);
        }
        #endregion
    }

    static class PropertyInfoHelper
    {
        /// <summary>
        /// Returns the first attribute of type T declared directly on the property (inherited ones
        /// are not searched), or null when there is none.
        /// </summary>
        public static T GetFirstAttribute<T>(System.Reflection.PropertyInfo info) where T : Attribute
        {
            T[] attributes = (T[])info.GetCustomAttributes(typeof(T), false);
            if (attributes.Length > 0)
            {
                return attributes[0];
            }
            return null;
        }
    }
    #region WMI operations

    public static class BiztalkWMIOperations
    {
        /// <summary>
        /// Escapes a value for a quoted WQL string literal. Backslashes are doubled first, so the
        /// escapes added afterwards for single and double quotes are not doubled again; for
        /// example, a'b becomes a\'b. A null value is returned unchanged, and String.Format then
        /// renders it as empty text.
        /// </summary>
        private static string EscapeWql(string value)
        {
            if (value == null)
            {
                return value;
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Finds every in-process (HostType=1) host registered against the given management
        /// database and calls Stop and then Start on each one through WMI.
        /// </summary>
        public static void RestartHostInstances(System.String dbServer, System.String dbName)
        {
            EnumerationOptions options = new EnumerationOptions();
            // ReturnImmediately set to false makes Get collect all results before returning,
            // instead of streaming them while the loop runs.
            options.ReturnImmediately = false;
            ManagementObjectSearcher searcher;
            searcher = new ManagementObjectSearcher("root\\MicrosoftBizTalkServer", String.Format("Select * from MSBTS_Host where MgmtDbServerOverride='{0}' AND MgmtDbNameOverride='{1}' AND HostType=1", EscapeWql(dbServer), EscapeWql(dbName)), options);
            foreach (ManagementObject host in searcher.Get())
            {
                host.InvokeMethod("Stop", null);
                host.InvokeMethod("Start", null);
            }
        }

        /// <summary>
        /// Returns the distinct, non-empty RunningServer names of every in-process host instance in
        /// the given group. One server can run several host instances, so the Contains check keeps
        /// each name once.
        /// </summary>
        public static StringCollection GetServers(System.String dbServer, System.String dbName)
        {
            StringCollection serverList = new StringCollection();
            EnumerationOptions options = new EnumerationOptions();
            options.ReturnImmediately = false;
            ManagementObjectSearcher searcher;
            searcher = new ManagementObjectSearcher("root\\MicrosoftBizTalkServer", String.Format("Select * from MSBTS_HostInstance where MgmtDbServerOverride='{0}' AND MgmtDbNameOverride='{1}' AND HostType=1", EscapeWql(dbServer), EscapeWql(dbName)), options);
            foreach (ManagementObject hostInstance in searcher.Get())
            {
                string serverName = (string)hostInstance["RunningServer"];
                if (!string.IsNullOrEmpty(serverName) && !serverList.Contains(serverName))
                {
                    serverList.Add(serverName);
                }
            }
            return serverList;
        }

        /// <summary>
        /// Queries Win32_Product on the server for the package name. It returns false without
        /// uninstalling unless exactly one product matches, so both an absent package and an
        /// ambiguous name are refused.
        /// </summary>
        public static bool UninstallMSI(System.String server, System.String MSIName)
        {
            EnumerationOptions options = new EnumerationOptions();
            options.ReturnImmediately = false;
            // StopWait sits in the finally block, so it runs on every return and every exception
            // after StartWait.
            Log.StartWait();
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(String.Format(@"\\{0}\ROOT\CIMV2", server), String.Format("SELECT * from Win32_Product where PackageName=\"{0}\"", EscapeWql(MSIName)));
                ManagementObjectCollection objectCollection = searcher.Get();
                if (objectCollection == null)
                {
                    return false;
                }
                if (objectCollection.Count != 1)
                {
                    return false;
                }
                // The result starts as non-zero, so true comes back only when the Uninstall call
                // itself returns 0.
                uint result = 1;
                foreach (ManagementObject product in objectCollection)
                {
                    result = (uint)product.InvokeMethod("Uninstall", new object[0]);
                }
                return (result == 0);
            }
            finally
            {
                Log.StopWait();
            }
        }
    }
    #endregion
}
