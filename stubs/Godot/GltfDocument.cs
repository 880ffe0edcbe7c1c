// Stand-in for the Godot engine (GodotSharp 4.4.1): glTF binary (.glb) loading. Reads the nodes
// (name, translation, children) and their meshes' POSITION and COLOR_0 float accessors into array
// meshes; primitive mode 0 (points) stays points, any other mode is kept as triangles.
using System.Text.Json;

namespace Godot;

public partial class GltfState : Resource
{
    internal JsonElement Json;
    internal byte[] Binary = [];
}

public partial class GltfDocument : Resource
{
    /// <summary>
    /// The flags and basePath arguments are ignored here, and only binary .glb files are read, with
    /// the buffer taken from the file's own BIN chunk; Godot's AppendFromFile also reads text .gltf
    /// files and buffers given by uri.
    /// </summary>
    public Error AppendFromFile(string path, GltfState state, uint flags = 0, string basePath = "")
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            if (BitConverter.ToUInt32(bytes, 0) != 0x46546C67) return Error.FileCorrupt;
            var jsonLength = BitConverter.ToInt32(bytes, 12);
            state.Json = JsonDocument.Parse(bytes.AsMemory(20, jsonLength)).RootElement.Clone();
            var binStart = 20 + jsonLength;
            state.Binary = binStart + 8 <= bytes.Length ? bytes[(binStart + 8)..(binStart + 8 + BitConverter.ToInt32(bytes, binStart))] : [];
            return Error.Ok;
        }
        catch (Exception error) when (error is IOException or JsonException or ArgumentException) { return Error.FileCorrupt; }
    }

    /// <summary>
    /// The bakeFps, trimming and removeImmutableTracks arguments are ignored here, and no
    /// materials, skins or animations are built, unlike Godot.
    /// </summary>
    public Node GenerateScene(GltfState state, float bakeFps = 30f, bool trimming = false, bool removeImmutableTracks = true)
    {
        var json = state.Json;
        var root = new Node3D { Name = "Scene" };
        foreach (var index in json.GetProperty("scenes")[json.TryGetProperty("scene", out var s) ? s.GetInt32() : 0].GetProperty("nodes").EnumerateArray())
            root.AddChild(BuildNode(state, index.GetInt32()));
        return root;
    }

    private static Node3D BuildNode(GltfState state, int index)
    {
        var data = state.Json.GetProperty("nodes")[index];
        Node3D node = data.TryGetProperty("mesh", out var mesh) ? new MeshInstance3D { Mesh = BuildMesh(state, mesh.GetInt32()) } : new Node3D();
        node.Name = data.TryGetProperty("name", out var name) ? name.GetString()! : "Node" + index;
        // Only translation is applied here; Godot also applies a node's rotation, scale and
        // matrix.
        if (data.TryGetProperty("translation", out var t)) node.Position = new(t[0].GetSingle(), t[1].GetSingle(), t[2].GetSingle());
        if (data.TryGetProperty("children", out var children))
            foreach (var child in children.EnumerateArray()) node.AddChild(BuildNode(state, child.GetInt32()));
        return node;
    }

    private static ArrayMesh BuildMesh(GltfState state, int index)
    {
        var mesh = new ArrayMesh();
        foreach (var primitive in state.Json.GetProperty("meshes")[index].GetProperty("primitives").EnumerateArray())
        {
            var arrays = new Collections.Array();
            for (var i = 0; i < (int)Mesh.ArrayType.Max; i++) arrays.Add(default);
            var attributes = primitive.GetProperty("attributes");
            var positions = Floats(state, attributes.GetProperty("POSITION").GetInt32(), out _);
            arrays[(int)Mesh.ArrayType.Vertex] = Enumerable.Range(0, positions.Length / 3).Select(i => new Vector3(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2])).ToArray();
            if (attributes.TryGetProperty("COLOR_0", out var color))
            {
                var colors = Floats(state, color.GetInt32(), out var width);
                arrays[(int)Mesh.ArrayType.Color] = Enumerable.Range(0, colors.Length / width).Select(i => new Color(colors[i * width], colors[i * width + 1], colors[i * width + 2], width == 4 ? colors[i * width + 3] : 1)).ToArray();
            }
            var mode = primitive.TryGetProperty("mode", out var m) ? m.GetInt32() : 4;
            mesh.AddSurfaceFromArrays(mode == 0 ? Mesh.PrimitiveType.Points : Mesh.PrimitiveType.Triangles, arrays);
        }
        return mesh;
    }

    private static float[] Floats(GltfState state, int accessorIndex, out int width)
    {
        var accessor = state.Json.GetProperty("accessors")[accessorIndex];
        var view = state.Json.GetProperty("bufferViews")[accessor.GetProperty("bufferView").GetInt32()];
        width = accessor.GetProperty("type").GetString() switch { "VEC4" => 4, "VEC3" => 3, "VEC2" => 2, _ => 1 };
        var offset = (view.TryGetProperty("byteOffset", out var o) ? o.GetInt32() : 0) + (accessor.TryGetProperty("byteOffset", out var a) ? a.GetInt32() : 0);
        var values = new float[accessor.GetProperty("count").GetInt32() * width];
        // Values are copied as tightly packed 32-bit floats whatever the accessor's componentType,
        // normalized flag or the view's byteStride; Godot decodes those.
        Buffer.BlockCopy(state.Binary, offset, values, 0, values.Length * 4);
        return values;
    }
}
