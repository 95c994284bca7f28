/*
 * Declares the WCF contracts between a client and a plug-in host over named pipes. The admin
 * service loads plug-in assemblies, lists importer endpoints by address and shuts the host down.
 * An importer service is driven through describe, preLoad/Load, fetch and Unload calls. Both
 * services share Ping. Both ends of a channel need matching bindings, so the client uses
 * BINDING_ADMIN for the admin endpoint and BINDING_IMPORTER for importer endpoints.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Xml;
using Daldarix.Exchange.Common.Types;
using Daldarix.Exchange.Exceptions;
using Daldarix.Exchange.Scene;

namespace Daldarix.Common.PlugIns.Remote
{
    public static class RemotePluginConsts
    {
        // Mono's named pipes only carry request/reply: streamed transfer makes the binding use that shape.
        public static readonly NetNamedPipeBinding BINDING_ADMIN = new NetNamedPipeBinding { TransferMode = TransferMode.Streamed };
        /// <summary>
        /// Importer replies carry whole scene trees and coordinate arrays, so the message size and
        /// reader quotas are raised to their maxima, while the admin binding keeps the defaults.
        /// </summary>
        public static readonly NetNamedPipeBinding BINDING_IMPORTER = new NetNamedPipeBinding
        {
            TransferMode = TransferMode.Streamed,
            MaxReceivedMessageSize = long.MaxValue,
            ReaderQuotas = XmlDictionaryReaderQuotas.Max
        };
    }

    [ServiceContract]
    public interface IPingableService
    {
        [OperationContract]
        long Ping(long tickCount);
    }

    [ServiceContract]
    public interface IAdminService : IPingableService
    {
        [OperationContract]
        bool LoadPlugin(string pluginPath);
        [OperationContract]
        void ShutdownHost();
        [OperationContract]
        Dictionary<Uri, string> GetAvailableImporters();
    }

    [ServiceContract]
    public interface IImporterService : IPingableService
    {
        [OperationContract]
        string GetImporterTypeName();
        [OperationContract]
        List<string> GetAssemblySubfiles();
        [OperationContract]
        List<ImportWarning> GetWarningMessages();
        [OperationContract]
        SceneImporterInfo GetSceneImporterInfo();
        [OperationContract]
        Matrix34 GetCoordinateSystemMatrix();
        /// <summary>
        /// The fault contract lets a LocalizedImportException reach the client as
        /// FaultException&lt;LocalizedImportException&gt;, with the importer's message in Detail.
        /// </summary>
        [OperationContract, FaultContract(typeof(LocalizedImportException))]
        bool preLoad(string filename);
        [OperationContract, FaultContract(typeof(LocalizedImportException))]
        bool Load(string filename, double internalTessQuality, bool polygonOnly);
        [OperationContract]
        void Unload();
        [OperationContract]
        SceneNode FetchTree();
        [OperationContract]
        SceneNode FetchTreeFromConfig(string configName);
        [OperationContract]
        IDictionary<string, SceneNode> FetchRootNodeList();
        /// <summary>
        /// The two FetchData overloads need distinct operation names because a WCF contract cannot
        /// hold two operations of the same name.
        /// </summary>
        [OperationContract(Name = "FetchDataSingle")]
        SceneNodeData FetchData(SceneNode node);
        [OperationContract(Name = "FetchDataMulti")]
        IDictionary<SceneNodeId, SceneNodeData> FetchData(IList<SceneNode> nodes);
    }
}
