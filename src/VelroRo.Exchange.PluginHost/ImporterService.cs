/*
 * Exposes one scene importer plugin as its own WCF service, one host per importer, with every call
 * passed on to the wrapped importer. Scene trees leave the process with each node's InternalData
 * replaced by a fresh Guid, and the real objects stay in a per-instance cache. FetchData receives
 * those trees back, walks up to the root and puts the cached objects back before the importer sees
 * the nodes. preLoad, Load and Unload empty the cache, so keys from trees fetched before them can
 * no longer be resolved. The static Hosts list is shared with AdminService, which checks it for
 * duplicates, and with shutdown, which closes every entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.PlugIns.Remote;
using Daldarix.Exchange.Common.Delegates;
using Daldarix.Exchange.Common.Types;
using Daldarix.Exchange.Exceptions;
using Daldarix.Exchange.Scene;
using Daldarix.Exchange.Scene.Interfaces;

namespace Daldarix.Exchange.PluginHost
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
                     ConcurrencyMode = ConcurrencyMode.Single,
                     IncludeExceptionDetailInFaults = true,
                     MaxItemsInObjectGraph = int.MaxValue)]
    public class ImporterService : IImporterService, IPingableService
    {
        private static readonly ILog Log;


        /// <summary>
        /// Holds each importer host that opened successfully; CreateAndStartNewService adds to it
        /// and nothing here removes entries.
        /// </summary>
        internal static List<ServiceHost> Hosts { get; private set; }
        internal ISceneImporter Importer { get; private set; }
        /// <summary>
        /// Maps each Guid given out in a fetched tree to the InternalData object that Guid
        /// replaced.
        /// </summary>
        private readonly Dictionary<Guid, object> internalDataCache;


        static ImporterService()
        {
            Log = LogManager.GetLogger();
            Hosts = new List<ServiceHost>();
        }

        private ImporterService(ISceneImporter importer)
        {
            Importer = importer;
            internalDataCache = new Dictionary<Guid, object>();
        }


        public long Ping(long tickCount)
        {
            return Environment.TickCount;
        }

        public string GetImporterTypeName()
        {
            return Importer.GetType().Name;
        }

        public List<string> GetAssemblySubfiles()
        {
            return Importer.AssemblySubfiles;
        }

        public List<ImportWarning> GetWarningMessages()
        {
            return Importer.GetWarningMessages();
        }


        #region IProvider


        public SceneImporterInfo GetSceneImporterInfo()
        {
            Log.Debug("GetSceneImporterInfo requested.");
            return Importer.SceneImporterInfo;
        }


        public Matrix34 GetCoordinateSystemMatrix()
        {
            Log.Debug("GetCoordinateSystemMatrix requested.");
            return Importer.CoordinateSystemMatrix;
        }


        /// <summary>
        /// Clearing here means any tree fetched from a previously loaded file can no longer have
        /// its InternalData restored; restoring it only logs warnings.
        /// </summary>
        public bool preLoad(string filename)
        {
            Log.Debug("preLoad requested.");
            internalDataCache.Clear();

            // Only LocalizedImportException is wrapped in a typed fault so the client can catch it
            // as such; any other exception leaves this method unchanged.
            try { return Importer.preLoad(filename); }
            catch (LocalizedImportException exc) { throw new FaultException<LocalizedImportException>(exc); }
        }

        public bool Load(string filename, double internalTessQuality, bool polygonOnly)
        {
            Log.Debug("Load requested.");
            internalDataCache.Clear();

            // The importer takes polygonOnly before the tessellation quality, the reverse of this
            // method's parameter order, and gets a progress callback that discards every report.
            try { return Importer.Load(filename, polygonOnly, internalTessQuality, HandleProgressDummy); }
            catch (LocalizedImportException exc) { throw new FaultException<LocalizedImportException>(exc); }
        }


        public void Unload()
        {
            Log.Debug("Unload requested.");
            internalDataCache.Clear();

            Importer.Unload();
        }


        public SceneNode FetchTree()
        {
            Log.Debug("FetchTree requested.");
            SceneNode rootNode = Importer.FetchTree();
            // The importer's own objects are swapped for cache keys before the tree is returned,
            // so only Guids cross the pipe in InternalData.
            RemoveInternalDataRecursive(rootNode);
            return rootNode;
        }

        public SceneNode FetchTreeFromConfig(string configName)
        {
            Log.Debug("FetchTreeFromConfig(string) requested.");
            SceneNode rootNode = Importer.FetchTree(configName);
            RemoveInternalDataRecursive(rootNode);
            return rootNode;
        }

        public IDictionary<string, SceneNode> FetchRootNodeList()
        {
            Log.Debug("FetchRootNodeList requested.");
            return Importer.FetchRootNodeList();
        }

        public SceneNodeData FetchData(SceneNode node)
        {
            Log.Debug("FetchData(single node) requested.");
            // Climbing to the root restores the whole tree that the node belongs to, not just the
            // node itself, before the importer reads it.
            SceneNode rootNode = node;
            while (rootNode.Parent != null)
                rootNode = rootNode.Parent;

            RestoreInternalDataRecursive(rootNode);
            return Importer.FetchData(node);
        }

        public IDictionary<SceneNodeId, SceneNodeData> FetchData(IList<SceneNode> nodes)
        {
            Log.Debug("FetchData(multi node) requested.");
            // An empty list returns an empty result without calling the importer.
            if (nodes.Count == 0)
                return new Dictionary<SceneNodeId, SceneNodeData>();

            // Only the tree of the first node is restored; nodes from any other tree reach the
            // importer still carrying their Guid keys.
            SceneNode rootNode = nodes.First();
            while (rootNode.Parent != null)
                rootNode = rootNode.Parent;

            RestoreInternalDataRecursive(rootNode);
            return Importer.FetchData(nodes);
        }

        #endregion


        internal static void CreateAndStartNewService(ISceneImporter importer)
        {
            string importerName = importer.GetType().Name;
            ImporterService instance = new ImporterService(importer);

            Log.Info("Starting Importer Service for Type \"" + importerName + "\"...");
            // The prepared instance is passed in directly, so this host serves that one object;
            // the endpoint path ends in the importer's short type name.
            ServiceHost host = new ServiceHost(instance, new Uri[] { new Uri("net.pipe://localhost/BSPluginHost" + Process.GetCurrentProcess().Id) });
            host.AddServiceEndpoint(typeof(IImporterService), RemotePluginConsts.BINDING_IMPORTER, "ImporterServices/" + importerName);
            host.Open();
            // The host is added to the list only after Open succeeds, so a host that fails to open
            // is never tracked or closed at shutdown.
            Hosts.Add(host);

            Log.Info("Importer service running on " + host.Description.Endpoints.First().Address);
        }


        private void HandleProgressDummy(float currentProgress, string message) { }

        /// <summary>
        /// Children are handled before their parent, and every node gets a new key even when its
        /// InternalData is null; for example, a root with two leaf children adds three cache
        /// entries.
        /// </summary>
        private void RemoveInternalDataRecursive(SceneNode currentNode)
        {
            foreach (var child in currentNode.Children)
                RemoveInternalDataRecursive(child);

            Guid key = Guid.NewGuid();
            internalDataCache[key] = currentNode.InternalData;
            currentNode.InternalData = key;
        }

        private void RestoreInternalDataRecursive(SceneNode currentNode)
        {
            foreach (var child in currentNode.Children)
                RestoreInternalDataRecursive(child);

            // Entries stay in the cache after a restore, so later FetchData calls that send the
            // same keys resolve again until the next preLoad, Load or Unload.
            if (currentNode.InternalData is Guid)
            {
                Guid key = (Guid)currentNode.InternalData;
                object cachedData;
                if (internalDataCache.TryGetValue(key, out cachedData))
                    currentNode.InternalData = cachedData;
                else
                    Log.Warn("Didn't find cached InternalData for " + currentNode);
            }
            else if (currentNode.InternalData != null)
                Log.Warn("Found unexpected InternalData (Type " + currentNode.InternalData.GetType() + " ) in " + currentNode);
        }
    }
}
