/*
 * Turns embedded binary model files into Unity meshes and materials. Get parses a whole file the
 * first time it is asked for, making one mesh per model with one submesh per part, and caches the
 * result, so later callers share the same Mesh objects. A missing or mismatched file is cached as
 * null and yields null. Attach puts a model on a new child object with one material per part,
 * built by MakeMaterial from a template and cached.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace EltaLia;

// The weapons' models, read out of the assembly's embedded resources and handed over
// as Unity meshes.
internal static class MeshLibrary
{
    /// <summary>
    /// Maps a file name to that file's models by name; a null entry marks a file that failed to
    /// load, so it is not read again.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, Model>> cache = [];
    /// <summary>
    /// Keyed by model and material name only, so the first material built for a key is reused
    /// whatever template later callers pass.
    /// </summary>
    private static readonly Dictionary<string, Material> materialCache = [];

    /// <summary>
    /// Describes one submesh's surface; its index in Parts matches its submesh and material slot.
    /// </summary>
    internal class Part
    {
        public string MaterialName;

        public Color Color;

        public float Smoothness;

        public float Metallic;
    }

    internal class Model
    {
        public string Name;

        public Mesh Mesh;

        public List<Part> Parts = new List<Part>();
    }

    // objectName: a part's name inside the model's file, fetched once and shared
    internal static Model Get(string file, string objectName)
    {
        if (!cache.TryGetValue(file, out Dictionary<string, Model> models))
        {
            cache[file] = models = Load(file);
        }

        // An unknown object name gives null, as a failed file does.
        return models != null && models.TryGetValue(objectName, out Model model) ? model : null;
    }

    /// <summary>
    /// The layout is a 4-byte ASCII tag and a model count. Each model has a name and a part count.
    /// Each part has a material name, RGBA colour, smoothness, metallic, a vertex count with six
    /// floats per vertex, and part-local indices. A truncated stream throws and caches nothing.
    /// </summary>
    private static Dictionary<string, Model> Load(string file)
    {
        string resource = "EltaLia.Assets." + file;
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
        if (stream == null)
        {
            Plugin.Log.LogError("Embedded model '" + resource + "' is missing.");
            return null;
        }

        using BinaryReader reader = new BinaryReader(stream);
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "HWM1")
        {
            Plugin.Log.LogError("'" + file + "' is not a HWM1 model.");
            return null;
        }

        Dictionary<string, Model> models = new Dictionary<string, Model>();
        int modelCount = reader.ReadInt32();
        for (int i = 0; i < modelCount; i++)
        {
            Model model = new Model
            {
                Name = ReadString(reader)
            };
            List<Vector3> positions = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<int[]> subMeshes = new List<int[]>();
            int partCount = reader.ReadInt32();
            for (int j = 0; j < partCount; j++)
            {
                Part part = new Part
                {
                    MaterialName = ReadString(reader),
                    Color = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    Smoothness = reader.ReadSingle(),
                    Metallic = reader.ReadSingle()
                };
                model.Parts.Add(part);
                // The parts share one vertex list, so indices are shifted past earlier parts'
                // vertices: after 100 vertices, a part's index 0 is stored as 100.
                int baseVertex = positions.Count;
                int vertexCount = reader.ReadInt32();
                for (int k = 0; k < vertexCount; k++)
                {
                    positions.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                    normals.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                }

                int indexCount = reader.ReadInt32();
                int[] indices = new int[indexCount];
                for (int l = 0; l < indexCount; l++)
                {
                    indices[l] = reader.ReadInt32() + baseVertex;
                }

                subMeshes.Add(indices);
            }

            Mesh mesh = new Mesh
            {
                name = model.Name
            };
            // 16-bit indices reach at most 65,535 vertices, so larger models switch to 32-bit.
            if (positions.Count > 65000)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }

            mesh.SetVertices(positions);
            mesh.SetNormals(normals);
            mesh.subMeshCount = subMeshes.Count;
            for (int m = 0; m < subMeshes.Count; m++)
            {
                // Bounds are skipped here and computed once after every submesh is set.
                mesh.SetTriangles(subMeshes[m], m, calculateBounds: false);
            }

            mesh.RecalculateBounds();
            // Keeps the vertex data readable on the CPU after the upload.
            mesh.UploadMeshData(markNoLongerReadable: false);
            model.Mesh = mesh;
            // A later model with the same name replaces an earlier one.
            models[model.Name] = model;
        }

        return models;
    }

    /// <summary>
    /// Strings are stored as an Int32 byte count followed by that many UTF-8 bytes.
    /// </summary>
    private static string ReadString(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));

    // template: a material of the weapon's own, copied so every part ends up one of them
    internal static GameObject Attach(Model model, Transform parent, string name, Material template)
    {
        // The child takes the parent's layer and shares the model's mesh.
        GameObject gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent, worldPositionStays: false);
        gameObject.layer = parent.gameObject.layer;
        gameObject.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
        MeshRenderer meshRenderer = gameObject.AddComponent<MeshRenderer>();
        Material[] materials = new Material[model.Parts.Count];
        for (int i = 0; i < materials.Length; i++)
        {
            materials[i] = MakeMaterial(template, model.Name, model.Parts[i]);
        }

        meshRenderer.sharedMaterials = materials;
        return gameObject;
    }

    private static Material MakeMaterial(Material template, string modelName, Part part)
    {
        string key = modelName + "/" + part.MaterialName;
        // The null check also catches a cached material that has since been destroyed, and that
        // material is then rebuilt.
        if (materialCache.TryGetValue(key, out Material cached) && cached != null)
        {
            return cached;
        }

        // Without a template, the material uses the built-in Standard shader.
        Material material = template != null ? new Material(template) : new Material(Shader.Find("Standard"));
        material.name = "HMWP " + part.MaterialName;
        // Textures are cleared under whichever of these names the shader has, so the part's flat
        // colour shows.
        foreach (string name in new[] { "_MainTex", "_BaseMap", "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap" })
        {
            if (material.HasProperty(name))
            {
                material.SetTexture(name, null);
            }
        }

        foreach (string name in new[] { "_Color", "_BaseColor" })
        {
            if (material.HasProperty(name))
            {
                material.SetColor(name, part.Color);
            }
        }

        // Emission is turned off by both colour and keyword.
        if (material.HasProperty("_EmissionColor"))
        {
            material.SetColor("_EmissionColor", Color.black);
        }

        material.DisableKeyword("_EMISSION");
        if (material.HasProperty("_Metallic"))
        {
            material.SetFloat("_Metallic", part.Metallic);
        }

        // Smoothness is written under either property name the shader uses.
        foreach (string name in new[] { "_Smoothness", "_Glossiness" })
        {
            if (material.HasProperty(name))
            {
                material.SetFloat(name, part.Smoothness);
            }
        }

        materialCache[key] = material;
        return material;
    }
}
