/*
 * Runs the host process's administrative WCF endpoint on a named pipe, through which a client
 * loads plugin assemblies, lists the importer endpoints now running and asks the process to exit.
 * A successful LoadPlugin starts an ImporterService host for each loaded importer type that has
 * none yet, and GetAvailableImporters reads back those same hosts from ImporterService.Hosts.
 * CreateAndStartService must run once before any call can arrive; it stores the host in the static
 * Host property, which shutdown later closes. Single instance and single concurrency mean all
 * admin calls run one at a time on one object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.PlugIns;
using Daldarix.Common.PlugIns.Remote;
using Daldarix.Exchange.Scene.Interfaces;

namespace Daldarix.Exchange.PluginHost
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
                     ConcurrencyMode = ConcurrencyMode.Single,
                     IncludeExceptionDetailInFaults = true)]
    public class AdminService : IAdminService, IPingableService
    {
        private static readonly ILog Log = LogManager.GetLogger();
        internal static ServiceHost Host { get; private set; }


        /// <summary>
        /// The argument is ignored; the caller only gets this process's current tick count back,
        /// which is enough to show the host is alive.
        /// </summary>
        public long Ping(long tickCount)
        {
            return Environment.TickCount;
        }

        public bool LoadPlugin(string pluginPath)
        {
            Log.Debug("LoadPlugin was requested: " + pluginPath);

            // If the store can't load the assembly, no importer services are started and the
            // caller gets false.
            if (!PlugInStore.LoadSinglePlugin(pluginPath, autoRegisterForInterfaces: true))
                return false;
                
            // All loaded importer plugins are scanned, not just the new one, and matched against
            // running hosts by the importer's runtime type, so a type that already has a host
            // never gets a second one.
            foreach (PlugInToken tok in PlugInStore.GetLoadedPlugins(typeof(ISceneImporter)))
                if (!ImporterService.Hosts.Any(h => ((ImporterService)h.SingletonInstance).Importer.GetType() == tok.Type))
                    ImporterService.CreateAndStartNewService(tok.CreateInstance<ISceneImporter>());

            return true;
        }

        public void ShutdownHost()
        {
            Log.Debug("ShutdownHost was requested.");
            PluginHostApplication.Shutdown();
        }

        public Dictionary<Uri, string> GetAvailableImporters()
        {
            Log.Debug("GetAvailableImporters was requested.");

            // we don't really care about making this method fast:
            // we won't call it every odd frame during interaction

            Dictionary<Uri, string> dict = new Dictionary<Uri, string>();
            // For every plugin and host pair, only hosts that are open or opening and serve that
            // plugin's exact type produce an entry, keyed by the host's first endpoint address and
            // valued with the plugin's friendly name.
            foreach (PlugInToken pt in PlugInStore.GetLoadedPlugins(typeof(ISceneImporter)))
            {
                foreach(ServiceHost h in ImporterService.Hosts)
                {
                    if (h.State == CommunicationState.Opened || h.State == CommunicationState.Opening)
                    {
                        ImporterService invoker = h.SingletonInstance as ImporterService;
                        if (invoker != null && invoker.Importer.GetType() == pt.Type)
                            dict[h.Description.Endpoints.First().Address.Uri] = pt.FriendlyName;
                    }
                }
            }

            return dict;
        }


        internal static void CreateAndStartService()
        {
            Log.Info("Starting Admin service...");
            // The base address carries this process's id, so several host processes on one machine
            // get distinct pipes; importer hosts share this base and differ only by relative path.
            Host = new ServiceHost(typeof(AdminService), new Uri[] { new Uri("net.pipe://localhost/BSPluginHost" + Process.GetCurrentProcess().Id) });
            Host.AddServiceEndpoint(typeof(IAdminService), RemotePluginConsts.BINDING_ADMIN, "AdminService");
            Host.Open();
            Log.Info("Admin Service running on " + Host.Description.Endpoints.First().Address);
        }
    }
}
