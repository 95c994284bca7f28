/*
 * Entry point of the plugin host process. It reads the arguments, picks the parent process (the
 * real parent, or the one given by --parentPID), names the log after that parent, and asks for
 * shutdown when the parent exits. It can also remove process-only environment variables, then
 * starts the admin service. The main thread then blocks until Shutdown is called, either from the
 * admin service or from the parent-exit hook, and finally closes every service host within a
 * bounded wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.PlugIns.Utils;

namespace Daldarix.Exchange.PluginHost
{
    internal class PluginHostApplication
    {
        //XP, Vista, Win7... all variations                                    
        private static readonly string[] HiddenSystemEnvVars = new[]{
            "ALLUSERSPROFILE", "APPDATA", "CD", "CLIENTNAME", "CMDCMDLINE", "CMDEXTVERSION", "COMMONPROGRAMFILES", "COMPUTERNAME", "COMSPEC",
             "DATE","ERRORLEVEL", "HOMEDRIVE", "HOMEPATH", "LOCALAPPDATA", "LOGONSERVER", "NUMBER_OF_PROCESSORS", "OS", "PATH","PATHEXT",
             "PROCESSOR_ARCHITECTURE", "PROCESSOR_IDENTIFIER","PROCESSOR_LEVEL","PROCESSOR_REVISION","PROGRAMFILES","PROMPT", "RANDOM", "SESSIONNAME",
             "SYSTEMDRIVE","SYSTEMROOT","TEMP","TIME","TMP","USERDNSDOMAIN","USERDOMAIN","USERNAME","USERPROFILE","WINDIR"
        };
        /// <summary>
        /// Manual reset means that once Shutdown sets it, the event stays signaled, so the wait in
        /// Main returns no matter which thread called Shutdown or when.
        /// </summary>
        private static readonly EventWaitHandle ShutdownEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        
        /// <summary>
        /// Stays null until SetLogfileAccordingToParent runs, so nothing may log before that call;
        /// the argument-error paths therefore write to the console instead.
        /// </summary>
        private static ILog log = null;


        public static void Main(string[] args)
        {
            Process parent = ParentProcessUtils.GetParentProcess();
            int explicitParentPid = -1;
            bool resetVars = false;
            try
            {
                //parse args
                for (int i = 0; i < args.Length; i++)
                {
                    // The value is read from the next argument: a trailing --parentPID with no
                    // value throws IndexOutOfRangeException, and a non-numeric value throws
                    // FormatException, and either one prints the usage text and exits.
                    if (args[i] == "--parentPID")
                        explicitParentPid = Convert.ToInt32(args[i + 1], CultureInfo.InvariantCulture);

                    if (args[i] == "--resetEnvironmentVars")
                        resetVars = true;
                }
            }
            catch (FormatException)
            {
                string usage = "Invalid args. Usage: \"VelroRo.Exchange.PluginHost.exe [--parentPID 1234] [--resetEnvironmentVars]\"";
                Console.Out.WriteLine(usage);
                return;
            }
            catch (IndexOutOfRangeException)
            {
                string usage = "Invalid args. Usage: \"VelroRo.Exchange.PluginHost.exe [--parentPID 1234] [--resetEnvironmentVars]\"";
                Console.Out.WriteLine(usage);
                return;
            }

            // The default of -1, and any value at or below zero, keep the parent that was
            // detected.
            if (explicitParentPid > 0)
                parent = Process.GetProcessById(explicitParentPid);

            // This has to come before every later log call, because it is the step that assigns
            // the logger.
            SetLogfileAccordingToParent(parent);

            //Hook Exit-event of parent
            try
            {
                // Exited is only raised when EnableRaisingEvents is set; if either step throws,
                // the host keeps running until ShutdownHost is requested.
                parent.EnableRaisingEvents = true;
                parent.Exited += (sender, eventArgs) =>
                {
                    log.Info("Parent process has teminated, shutting down.");
                    Shutdown();
                };
            }
            catch (Exception)
            {
                log.Warn("Couldn't attach Exit-Hook to parent process! This PluginHost won't terminate automatically.");
            }

            log.Info("Parent process is " + parent.ProcessName + ", PID=" + parent.Id);

            //Reset env variables for a clean state
            if (resetVars)
                ResetProcessEnvironment();

            // Starting the admin service after the environment reset means any plugin loaded later
            // through it sees the cleaned environment.
            AdminService.CreateAndStartService();

            // Main blocks here while WCF handles incoming calls on other threads.
            ShutdownEvent.WaitOne();
            CloseAllServices(timeoutMs: 5000);
            log.Info("Exiting.");
        }


        public static void Shutdown()
        {
            ShutdownEvent.Set();
        }


        private static void SetLogfileAccordingToParent(Process parent)
        {
            // For example, a parent named Viewer.exe and this process's id 812 give the app name
            // "Viewer - PluginHost.812".
            string senderId = "PluginHost." + Process.GetCurrentProcess().Id;
            string senderProcessName = parent.ProcessName;
            if (senderProcessName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                senderProcessName = senderProcessName.Substring(0, senderProcessName.Length - ".exe".Length);

            LogManager.AppNameOverride = senderProcessName + " - " + senderId;
            log = LogManager.GetLogger();
        }

        private static void ResetProcessEnvironment()
        {
            log.Debug("Resetting environment vars to System/user default.");
            // A variable is removed only when it exists neither at user nor at machine level and
            // is not in the hidden system list, which is checked in upper case; for example, a
            // variable the parent set only for itself is removed, while PATH stays.
            var procVars = Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Process);
            var userVars = Environment.GetEnvironmentVariables(EnvironmentVariableTarget.User);
            var machineVars = Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine);
            foreach (string key in procVars.Keys)
            {
                if (!userVars.Contains(key) && !machineVars.Contains(key)
                    //cannot remove var "HOMEPATH" because .NET security sandboxing breaks without it
                 && !HiddenSystemEnvVars.Contains(key.ToUpperInvariant()))
                {
                    log.Debug("Removing var " + key + " (=" + procVars[key] + ")");
                    Environment.SetEnvironmentVariable(key, null, EnvironmentVariableTarget.Process);
                }
            }
        }

        private static void CloseAllServices(long timeoutMs)
        {
            // Union drops duplicates, and the admin host comes first so it is closed before the
            // importer hosts.
            List<ServiceHost> hosts = new ServiceHost[] { AdminService.Host }.Union(ImporterService.Hosts).ToList();
            foreach (var host in hosts)
            {
                if (host.State != CommunicationState.Closed)
                    host.Close();
            }

            //wait until closed informally
            long start = Environment.TickCount;
            // The hosts are polled every 200 ms; once more than timeoutMs has passed, the method
            // gives up and returns, and Main then exits anyway.
            while (hosts.Any(s => s.State != CommunicationState.Closed))
            {
                Thread.Sleep(200);
                if (Environment.TickCount - start > timeoutMs)
                {
                    log.Debug("Services didn't shut down for " + timeoutMs + "ms, exiting now.");
                    return;
                }
            }
        }
    }
}
