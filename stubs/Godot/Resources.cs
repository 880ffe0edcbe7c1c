// Stand-in for the Godot engine (GodotSharp 4.4.1): resources. Images hold their pixels; textures,
// shaders, materials, streams and scenes hold what is set on them and draw or play nothing. A
// resource loaded from a path that holds nothing is a blank placeholder of its type.
namespace Godot;

public partial class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";
    public virtual Resource Duplicate(bool subresources = false) => (Resource)MemberwiseClone();
    /// <summary>Reads the resource's file where the stand-in can (stand-in engine use).</summary>
    internal virtual void LoadFrom(string path) { }
}

public partial class Texture : Resource { }

public partial class Texture2D : Texture
{
    public virtual int GetWidth() => GetImage()?.GetWidth() ?? 0;
    public virtual int GetHeight() => GetImage()?.GetHeight() ?? 0;
    public Vector2 GetSize() => new(GetWidth(), GetHeight());
    public virtual Image? GetImage() => null;
}

public partial class ImageTexture : Texture2D
{
    private Image? _image;
    public static ImageTexture CreateFromImage(Image image) => new() { _image = (Image)image.Duplicate() };
    public void SetImage(Image image) => _image = (Image)image.Duplicate();
    public void Update(Image image) => _image = (Image)image.Duplicate();
    public override Image? GetImage() => _image == null ? null : (Image)_image.Duplicate();
    public override int GetWidth() => _image?.GetWidth() ?? 0;
    public override int GetHeight() => _image?.GetHeight() ?? 0;
}

public partial class AtlasTexture : Texture2D
{
    public Texture2D? Atlas { get; set; }
    public Rect2 Region { get; set; }
    public bool FilterClip { get; set; }
    public override int GetWidth() => (int)Region.Size.X;
    public override int GetHeight() => (int)Region.Size.Y;
    public override Image? GetImage()
    {
        var source = Atlas?.GetImage();
        if (source == null) return null;
        var image = Image.CreateEmpty(GetWidth(), GetHeight(), false, source.GetFormat());
        image.BlitRect(source, new Rect2I((int)Region.Position.X, (int)Region.Position.Y, GetWidth(), GetHeight()), Vector2I.Zero);
        return image;
    }
}

public partial class ViewportTexture : Texture2D { }

public partial class Image : Resource
{
    public enum Format { L8 = 0, La8 = 1, R8 = 2, Rg8 = 3, Rgb8 = 4, Rgba8 = 5 }
    public enum Interpolation { Nearest, Bilinear, Cubic, Trilinear, Lanczos }

    private int _width;
    private int _height;
    private Format _format = Format.Rgba8;
    private Color[] _pixels = [];

    /// <summary>
    /// The useMipmaps argument is ignored and no mipmap data is kept.
    /// </summary>
    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { _width = width, _height = height, _format = format, _pixels = new Color[width * height] };

    /// <summary>Decodes a PNG (or other stb_image format) file; null when it can't be read, as the engine logs and returns null.</summary>
    public static Image? LoadFromFile(string path)
    {
        var image = new Image();
        path = ProjectSettings.GlobalizePath(path);
        return File.Exists(path) && image.LoadPngFromBuffer(File.ReadAllBytes(path)) == Error.Ok ? image : null;
    }

    public Error LoadPngFromBuffer(byte[] buffer)
    {
        StbImageSharp.ImageResult decoded;
        // Any format that StbImageSharp can decode is accepted here, not only PNG as in Godot.
        try { decoded = StbImageSharp.ImageResult.FromMemory(buffer, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
        catch (Exception) { return Error.Failed; }
        _width = decoded.Width; _height = decoded.Height; _format = Format.Rgba8;
        _pixels = new Color[_width * _height];
        for (var i = 0; i < _pixels.Length; i++)
            _pixels[i] = new Color(decoded.Data[i * 4] / 255f, decoded.Data[i * 4 + 1] / 255f, decoded.Data[i * 4 + 2] / 255f, decoded.Data[i * 4 + 3] / 255f);
        return Error.Ok;
    }

    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public Vector2I GetSize() => new(_width, _height);
    public Format GetFormat() => _format;
    public bool IsEmpty() => _width == 0 || _height == 0;
    /// <summary>
    /// No mipmaps are generated; the call only returns Ok.
    /// </summary>
    public Error GenerateMipmaps(bool renormalize = false) => Error.Ok;
    public Color GetPixel(int x, int y) => _pixels[Index(x, y)];
    public Color GetPixelv(Vector2I point) => GetPixel(point.X, point.Y);
    public void SetPixel(int x, int y, Color color) => _pixels[Index(x, y)] = color;
    public void SetPixelv(Vector2I point, Color color) => SetPixel(point.X, point.Y, color);
    /// <summary>
    /// Only the format tag changes and the pixels stay as they were. Godot rewrites the pixel data
    /// into the new format, for example dropping color for L8.
    /// </summary>
    public void Convert(Format format) => _format = format;
    public override Resource Duplicate(bool subresources = false)
    {
        var copy = (Image)base.Duplicate(subresources);
        copy._pixels = (Color[])_pixels.Clone();
        return copy;
    }

    private int Index(int x, int y)
    {
        // Godot logs an error and returns a default color for an out-of-range pixel, where this
        // stub throws.
        if (x < 0 || y < 0 || x >= _width || y >= _height)
            throw new ArgumentOutOfRangeException($"Pixel ({x}, {y}) is outside the {_width}x{_height} image.");
        return y * _width + x;
    }

    /// <summary>The smallest rectangle holding every pixel that is not fully transparent.</summary>
    public Rect2I GetUsedRect()
    {
        int minX = _width, minY = _height, maxX = -1, maxY = -1;
        for (var y = 0; y < _height; y++)
        for (var x = 0; x < _width; x++)
        {
            if (_pixels[y * _width + x].A <= 0) continue;
            minX = Math.Min(minX, x); minY = Math.Min(minY, y); maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
        }
        return maxX < 0 ? new Rect2I() : new Rect2I(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    public void BlitRect(Image src, Rect2I srcRect, Vector2I dst)
    {
        for (var y = 0; y < srcRect.Size.Y; y++)
        for (var x = 0; x < srcRect.Size.X; x++)
        {
            int sx = srcRect.Position.X + x, sy = srcRect.Position.Y + y, tx = dst.X + x, ty = dst.Y + y;
            if (sx < 0 || sy < 0 || sx >= src._width || sy >= src._height || tx < 0 || ty < 0 || tx >= _width || ty >= _height) continue;
            _pixels[ty * _width + tx] = src._pixels[sy * src._width + sx];
        }
    }

    public Image GetRegion(Rect2I region)
    {
        var image = CreateEmpty(region.Size.X, region.Size.Y, false, _format);
        image.BlitRect(this, region, Vector2I.Zero);
        return image;
    }

    /// <summary>Resamples to the new size by nearest pixel, whatever the interpolation asked.</summary>
    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        var pixels = new Color[width * height];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
            pixels[y * width + x] = _pixels[Math.Min(_height - 1, y * _height / height) * _width + Math.Min(_width - 1, x * _width / width)];
        _width = width; _height = height; _pixels = pixels;
    }
}

public partial class Bitmap : Resource
{
    private bool[] _bits = [];
    private Vector2I _size;
    public void Create(Vector2I size) { _size = size; _bits = new bool[size.X * size.Y]; }
    public void CreateFromImageAlpha(Image image, float threshold = 0.1f)
    {
        Create(image.GetSize());
        for (var y = 0; y < _size.Y; y++)
        for (var x = 0; x < _size.X; x++)
            _bits[y * _size.X + x] = image.GetPixel(x, y).A > threshold;
    }
    /// <summary>
    /// No bounds check is made, so an x past the width reads from the next row. Godot logs an error
    /// for an index out of range.
    /// </summary>
    public bool GetBit(int x, int y) => _bits[y * _size.X + x];
    public Vector2I GetSize() => _size;
    public int GetTrueBitCount() => _bits.Count(bit => bit);
}

public partial class Shader : Resource
{
}

public partial class Material : Resource
{
    public int RenderPriority { get; set; }
}

public partial class ShaderMaterial : Material
{
    private readonly Dictionary<string, Variant> _parameters = [];
    public Shader? Shader { get; set; }
    public void SetShaderParameter(StringName param, Variant value) => _parameters[param] = value;
    public Variant GetShaderParameter(StringName param) => _parameters.TryGetValue(param, out var value) ? value : default;

    // Shader uniforms are also the material's "shader_parameter/<name>" properties (tweens use them).
    private const string ParameterPrefix = "shader_parameter/";

    internal override bool TryGetDynamic(string property, out Variant value)
    {
        value = property.StartsWith(ParameterPrefix) ? GetShaderParameter(property[ParameterPrefix.Length..]) : default;
        return property.StartsWith(ParameterPrefix);
    }

    internal override bool TrySetDynamic(string property, Variant value)
    {
        if (!property.StartsWith(ParameterPrefix)) return false;
        SetShaderParameter(property[ParameterPrefix.Length..], value);
        return true;
    }
    public override Resource Duplicate(bool subresources = false)
    {
        var copy = new ShaderMaterial { Shader = Shader, RenderPriority = RenderPriority, ResourcePath = ResourcePath };
        foreach (var (key, value) in _parameters) copy._parameters[key] = value;
        return copy;
    }
}

public partial class BaseMaterial3D : Material
{
    public enum TransparencyEnum { Disabled, Alpha, AlphaScissor, AlphaHash, AlphaDepthPrePass }
    public enum ShadingModeEnum { Unshaded, PerPixel, PerVertex }
    public enum DepthDrawModeEnum { OpaqueOnly, Always, Disabled }
    public Color AlbedoColor { get; set; } = Colors.White;
    public TransparencyEnum Transparency { get; set; }
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public DepthDrawModeEnum DepthDrawMode { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }
    public bool UsePointSize { get; set; }
    public float PointSize { get; set; } = 1;
}

public partial class StandardMaterial3D : BaseMaterial3D { }

/// <summary>A scene. Scenes are not written, so instantiating one creates the asked node type (stand-in).</summary>
public partial class PackedScene : Resource
{
    public enum GenEditState { Disabled, Instance, Main, MainInherited }
    private Node? _packed;
    /// <summary>A packed node tree instantiates as a copy of its nodes, names, transforms and meshes.</summary>
    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class
    {
        if (_packed is not null) return (T)(object)Copy(_packed);
        // The scene's root takes the scene file's name, as a scene saved from the editor would have it.
        var instance = (T)Activator.CreateInstance(typeof(T))!;
        if (instance is Node node && ResourcePath.Length > 0)
        {
            node.Name = Path.GetFileNameWithoutExtension(ResourcePath);
            if (Contents.TryGetValue(ResourcePath, out var fill)) fill(node);
        }
        return instance;
    }

    /// <summary>
    /// What a scene file holds beyond its root and the nodes that are found by path, for each
    /// res:// scene path: the host fills a new instance's root with it (stand-in host use).
    /// </summary>
    public static Dictionary<string, Action<Node>> Contents { get; } = [];
    public Error Pack(Node path) { _packed = Copy(path); return Error.Ok; }

    private static Node Copy(Node node)
    {
        var copy = (Node)Activator.CreateInstance(node.GetType())!;
        copy.Name = node.Name;
        if (node is Node3D spatial && copy is Node3D copy3D) { copy3D.Transform = spatial.Transform; copy3D.Visible = spatial.Visible; }
        if (node is MeshInstance3D mesh && copy is MeshInstance3D meshCopy) meshCopy.Mesh = mesh.Mesh;
        // All descendants are copied whatever their Owner, and only names, transforms, visibility
        // and meshes carry over. Godot packs only the nodes owned by the root, with their stored
        // properties.
        foreach (var child in node.GetChildren()) copy.AddChild(Copy(child));
        return copy;
    }
}
