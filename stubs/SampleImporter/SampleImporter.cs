// Stand-in for the importer plug-ins that the parent application hands in: reads a plain-text
// scene, one node a line: a slash-separated path (parents made as needed), then its coordinates.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Daldarix.Exchange.Common.Delegates;
using Daldarix.Exchange.Common.Types;
using Daldarix.Exchange.Exceptions;
using Daldarix.Exchange.Scene;
using Daldarix.Exchange.Scene.Interfaces;

namespace SampleImporter
{
    [DisplayName("Sample scene importer")]
    public class SampleImporter : ISceneImporter
    {
        private string file;
        private List<string[]> nodes = new List<string[]>();
        private List<ImportWarning> warnings = new List<ImportWarning>();

        public SceneImporterInfo SceneImporterInfo
        {
            get { return new SceneImporterInfo { Name = "Sample scene" }; }
        }

        public Matrix34 CoordinateSystemMatrix { get { return new Matrix34(); } }

        public List<string> AssemblySubfiles { get { return file == null ? new List<string>() : new List<string> { file }; } }

        public List<ImportWarning> GetWarningMessages() { return warnings; }

        public bool preLoad(string filename)
        {
            Read(filename, new List<ImportWarning>());
            return true;
        }

        public bool Load(string filename, bool polygonOnly, double internalTessQuality, ProgressHandler progress)
        {
            warnings = new List<ImportWarning>();
            nodes = Read(filename, warnings);
            file = Path.GetFullPath(filename);
            progress(1, filename);
            return true;
        }

        public void Unload()
        {
            file = null;
            nodes.Clear();
            warnings.Clear();
        }

        // A new tree each call; InternalData holds the node's coordinates as read.
        public SceneNode FetchTree()
        {
            var byPath = new Dictionary<string, SceneNode> { { "", new SceneNode { Name = Path.GetFileNameWithoutExtension(file) } } };
            foreach (string[] node in nodes)
            {
                string path = "";
                foreach (string name in node[0].Split('/'))
                {
                    string parent = path;
                    path = path.Length == 0 ? name : path + "/" + name;
                    if (!byPath.ContainsKey(path))
                    {
                        byPath[path] = new SceneNode { Id = new SceneNodeId { Path = path }, Name = name, Parent = byPath[parent] };
                        byPath[parent].Children.Add(byPath[path]);
                    }
                }
                byPath[path].InternalData = node[1];
            }
            return byPath[""];
        }

        public SceneNode FetchTree(string configName)
        {
            SceneNode node = FetchTree().Children.First(c => c.Name == configName);
            node.Parent = null;
            return node;
        }

        public IDictionary<string, SceneNode> FetchRootNodeList()
        {
            return FetchTree().Children.ToDictionary(c => c.Name);
        }

        public SceneNodeData FetchData(SceneNode node)
        {
            string coordinates = (string)node.InternalData ?? "";
            return new SceneNodeData { Coordinates = coordinates.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(c => double.Parse(c, CultureInfo.InvariantCulture)).ToArray() };
        }

        public IDictionary<SceneNodeId, SceneNodeData> FetchData(IList<SceneNode> nodes)
        {
            return nodes.ToDictionary(n => n.Id, FetchData);
        }

        private static List<string[]> Read(string filename, List<ImportWarning> warnings)
        {
            string[] lines;
            try { lines = File.ReadAllLines(filename); }
            catch (Exception exc) when (exc is IOException || exc is UnauthorizedAccessException)
            {
                throw new LocalizedImportException("Cannot read scene file " + filename + ": " + exc.Message);
            }

            var read = new List<string[]>();
            for (int i = 0; i < lines.Length; i++)
            {
                string[] words = lines[i].Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                double number;
                if (words.Skip(1).Any(w => !double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out number)))
                    warnings.Add(new ImportWarning { Line = i + 1, Message = "not a path followed by coordinates: " + lines[i] });
                else if (words.Length > 0)
                    read.Add(new[] { words[0], string.Join(" ", words.Skip(1)) });
            }
            return read;
        }
    }
}
