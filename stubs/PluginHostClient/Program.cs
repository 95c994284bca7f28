// Stand-in for the parent application: starts the plug-in host, loads an importer plug-in through
// its admin service, drives the importer service on a scene file, then shuts the host down.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Daldarix.Common.PlugIns.Remote;
using Daldarix.Exchange.Exceptions;
using Daldarix.Exchange.Scene;

namespace PluginHostClient
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: PluginHostClient.exe <plugin.dll> <scene file> [<config name>]");
                return 1;
            }

            Process host = StartHost("--parentPID " + Process.GetCurrentProcess().Id);
            IAdminService admin = Admin(host);
            Show("Ping", () => admin.Ping(Environment.TickCount));
            Show("LoadPlugin", () => admin.LoadPlugin(Path.GetFullPath(args[0])));
            Dictionary<Uri, string> importers = Call(admin.GetAvailableImporters);
            foreach (var importer in importers)
                Console.WriteLine("GetAvailableImporters: " + importer.Key + " = " + importer.Value);

            IImporterService service = Importer(importers.Keys.First());
            string scene = Path.GetFullPath(args[1]);
            try
            {
                Show("Ping", () => service.Ping(Environment.TickCount));
                Show("GetImporterTypeName", service.GetImporterTypeName);
                Show("GetSceneImporterInfo", service.GetSceneImporterInfo);
                Show("GetCoordinateSystemMatrix", service.GetCoordinateSystemMatrix);
                Show("preLoad", () => service.preLoad(scene));
                Show("Load", () => service.Load(scene, 1.0, false));
                Show("GetAssemblySubfiles", () => string.Join(", ", service.GetAssemblySubfiles()));
                Show("GetWarningMessages", () => string.Join("; ", service.GetWarningMessages()));
                Console.WriteLine("FetchTree:");
                List<SceneNode> nodes = Print(Call(service.FetchTree), "  ");
                foreach (var data in Call(() => service.FetchData(nodes)))
                    Console.WriteLine("FetchData(nodes): " + data.Key + " = " + data.Value);
                IDictionary<string, SceneNode> roots = Call(service.FetchRootNodeList);
                Console.WriteLine("FetchRootNodeList: " + string.Join(", ", roots.Keys));
                string config = args.Length > 2 ? args[2] : roots.Keys.First();
                SceneNode subtree = Call(() => service.FetchTreeFromConfig(config));
                Console.WriteLine("FetchTreeFromConfig(" + config + "):");
                Print(subtree, "  ");
                Show("FetchData(node)", () => subtree + " = " + service.FetchData(subtree));
                Show("Unload", () => { service.Unload(); return "done"; });
            }
            catch (FaultException<LocalizedImportException> exc)
            {
                Console.WriteLine("Import failed: " + exc.Detail.Message);
            }

            Show("ShutdownHost", () => { admin.ShutdownHost(); return host.WaitForExit(10000) ? "host exited" : "host still running"; });
            return 0;
        }

        // Starts the host built beside this program, under Mono.
        public static Process StartHost(string arguments, bool redirect = false)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VelroRo.Exchange.PluginHost.exe");
            return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = redirect });
        }

        public static IAdminService Admin(Process host)
        {
            return ChannelFactory<IAdminService>.CreateChannel(RemotePluginConsts.BINDING_ADMIN, new EndpointAddress("net.pipe://localhost/BSPluginHost" + host.Id + "/AdminService"));
        }

        public static IImporterService Importer(Uri address)
        {
            return ChannelFactory<IImporterService>.CreateChannel(RemotePluginConsts.BINDING_IMPORTER, new EndpointAddress(address));
        }

        // Mono's pipe listener may be between two pipes, or not up yet: such a call is tried again.
        public static T Call<T>(Func<T> call)
        {
            for (int tries = 1; ; tries++)
            {
                try { return call(); }
                catch (Exception exc) when (tries < 100 && (exc is IOException || exc is EndpointNotFoundException))
                {
                    Thread.Sleep(50);
                }
            }
        }

        private static void Show<T>(string operation, Func<T> call)
        {
            Console.WriteLine(operation + ": " + Call(call));
        }

        // Prints the tree and returns its nodes below the top one.
        private static List<SceneNode> Print(SceneNode node, string indent)
        {
            Console.WriteLine(indent + node.Name + " [InternalData " + node.InternalData + "]");
            return node.Children.SelectMany(c => new[] { c }.Concat(Print(c, indent + "  "))).ToList();
        }
    }
}
