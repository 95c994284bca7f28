/*
 * Holds the types shared by the service contracts and importer plug-ins: a progress delegate, the
 * DataContract types that cross the pipe, a serializable import exception, and ISceneImporter,
 * which importers implement. A scene comes back as a tree of SceneNode objects. A node's geometry
 * is fetched separately as SceneNodeData, keyed by the node's SceneNodeId.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Daldarix.Exchange.Common.Delegates;
using Daldarix.Exchange.Common.Types;
using Daldarix.Exchange.Scene;

namespace Daldarix.Exchange.Common.Delegates
{
    public delegate void ProgressHandler(float currentProgress, string message);
}

namespace Daldarix.Exchange.Common.Types
{
    // Row-major 3x4 transform: rotation/scale in the first three columns, translation in the last.
    [DataContract]
    public class Matrix34
    {
        /// <summary>
        /// The default is the identity, with rows 1 0 0 0, 0 1 0 0 and 0 0 1 0, so a new Matrix34
        /// applies no rotation, scale or translation.
        /// </summary>
        [DataMember] public double[] Values = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };

        public override string ToString() { return string.Join(" ", Values); }
    }

    [DataContract]
    public class ImportWarning
    {
        [DataMember] public int Line;
        [DataMember] public string Message;

        public override string ToString() { return "line " + Line + ": " + Message; }
    }

    [DataContract]
    public class SceneImporterInfo
    {
        [DataMember] public string Name;

        public override string ToString() { return Name; }
    }
}

namespace Daldarix.Exchange.Exceptions
{
    [Serializable]
    public class LocalizedImportException : Exception
    {
        public LocalizedImportException(string message) : base(message) { }
        /// <summary>
        /// This serialization constructor lets the exception be rebuilt from its serialized form,
        /// which [Serializable] exception types need.
        /// </summary>
        protected LocalizedImportException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

namespace Daldarix.Exchange.Scene
{
    [DataContract]
    public struct SceneNodeId
    {
        [DataMember] public string Path;

        public override string ToString() { return Path; }
    }

    /// <summary>
    /// IsReference serializes each node once and refers to it elsewhere, so the Parent and Children
    /// links, which form cycles, can be sent.
    /// </summary>
    [DataContract(IsReference = true)]
    public class SceneNode
    {
        [DataMember] public SceneNodeId Id;
        [DataMember] public string Name;
        [DataMember] public SceneNode Parent;
        [DataMember] public List<SceneNode> Children = new List<SceneNode>();
        // The importer's own data for the node: a string or a number
        [DataMember] public object InternalData;

        public override string ToString() { return Id.ToString(); }
    }

    [DataContract]
    public class SceneNodeData
    {
        [DataMember] public double[] Coordinates;

        public override string ToString() { return string.Join(" ", Coordinates); }
    }
}

namespace Daldarix.Exchange.Scene.Interfaces
{
    public interface ISceneImporter
    {
        SceneImporterInfo SceneImporterInfo { get; }
        Matrix34 CoordinateSystemMatrix { get; }
        List<string> AssemblySubfiles { get; }
        List<ImportWarning> GetWarningMessages();
        bool preLoad(string filename);
        /// <summary>
        /// The argument order differs from IImporterService.Load, which takes the quality before
        /// the polygon flag and has no progress handler.
        /// </summary>
        bool Load(string filename, bool polygonOnly, double internalTessQuality, ProgressHandler progress);
        void Unload();
        SceneNode FetchTree();
        SceneNode FetchTree(string configName);
        IDictionary<string, SceneNode> FetchRootNodeList();
        SceneNodeData FetchData(SceneNode node);
        IDictionary<SceneNodeId, SceneNodeData> FetchData(IList<SceneNode> nodes);
    }
}
