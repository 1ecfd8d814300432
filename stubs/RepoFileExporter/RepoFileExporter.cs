// Replacement for the vendor's .bim file writer (RepoFileExporter): it keeps the scene that the plug-in hands over
// (nodes, materials, geometries) and writes all of it to the file as readable JSON.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using RepoFileExporter.dataStructures;

namespace RepoFileExporter
{
    public abstract class AbstractDataExporter
    {
        public abstract int AddNode(string name, int parentId, List<double> matrix = null, Geometry geometry = null, Dictionary<string, RepoVariant> metadata = null);
        public abstract int AddMaterial(List<float> diffuse, List<float> specular, List<float> emissive = null, List<float> ambient = null, float transparency = 0, float shininess = 0);
        public abstract void WriteToFile(string filePath);
    }

    public class BIMDataExporter : AbstractDataExporter
    {
        public class Node
        {
            public int id;
            public string name;
            public int parent;
            public List<double> matrix;
            public int geometry = -1;
            public Dictionary<string, string> metadata;
        }

        public class MaterialEntry
        {
            public List<float> diffuse, specular, emissive, ambient;
            public float transparency, shininess;
        }

        public class Scene
        {
            public List<Node> nodes = new List<Node>();
            public List<MaterialEntry> materials = new List<MaterialEntry>();
            public List<Geometry> geometries = new List<Geometry>();
        }

        private readonly Scene scene = new Scene();

        public override int AddNode(string name, int parentId, List<double> matrix = null, Geometry geometry = null, Dictionary<string, RepoVariant> metadata = null)
        {
            var node = new Node { id = scene.nodes.Count, name = name, parent = parentId, matrix = matrix };
            if (geometry != null)
            {
                node.geometry = scene.geometries.Count;
                scene.geometries.Add(geometry);
            }
            if (metadata != null)
            {
                node.metadata = new Dictionary<string, string>();
                foreach (var entry in metadata) node.metadata.Add(entry.Key, entry.Value.Value);
            }
            scene.nodes.Add(node);
            return node.id;
        }

        public override int AddMaterial(List<float> diffuse, List<float> specular, List<float> emissive = null, List<float> ambient = null, float transparency = 0, float shininess = 0)
        {
            scene.materials.Add(new MaterialEntry { diffuse = diffuse, specular = specular, emissive = emissive, ambient = ambient, transparency = transparency, shininess = shininess });
            return scene.materials.Count - 1;
        }

        public override void WriteToFile(string filePath) => File.WriteAllText(filePath, JsonConvert.SerializeObject(scene, Formatting.Indented));
    }
}

namespace RepoFileExporter.dataStructures
{
    public class Geometry
    {
        public string type;
        public List<double> vertices;
        public List<uint> indices;
        public List<double> normals;
        public List<double> uvs;
        public int materialId;

        public static Geometry CreateTriangulatedGeometry(List<double> vertices, List<uint> indices, List<double> normals, List<double> uvs, int materialId) =>
            new Geometry { type = "triangles", vertices = vertices, indices = indices, normals = normals, uvs = uvs, materialId = materialId };

        public static Geometry CreateLineGeometry(List<double> vertices, List<uint> indices, int materialId) =>
            new Geometry { type = "lines", vertices = vertices, indices = indices, materialId = materialId };
    }

    public class RepoVariant
    {
        public string Value { get; private set; }
        public static RepoVariant String(string value) => new RepoVariant { Value = value };
    }
}
