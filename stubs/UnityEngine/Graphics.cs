/*
 * Engine stand-in: cameras, shaders, materials, textures, asset bundles, quality settings and the
 * maths types. Nothing is drawn: what would be drawn is kept and can be read back. The asset
 * bundle is the stand-in's own plain text form: '#' comment lines, and one "Shader: name" line for
 * each shader it holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum RenderingPath
    {
        Forward = 1,
        DeferredShading = 3
    }

    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1
    }

    public enum RenderTextureFormat
    {
        Default = 7,
        DefaultHDR = 9
    }

    public enum MeshTopology
    {
        Triangles = 0
    }

    public sealed class Camera : Behaviour
    {
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> _buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        /// <summary>The rendering path the game sets.</summary>
        public RenderingPath actualRenderingPath { get; set; }
        public bool allowHDR { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => Buffers(evt).Add(buffer);
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => Buffers(evt).Remove(buffer);
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => Buffers(evt).ToArray();

        private List<CommandBuffer> Buffers(CameraEvent evt) =>
            _buffers.TryGetValue(evt, out var list) ? list : _buffers[evt] = new List<CommandBuffer>();
    }

    public sealed class Shader : Object
    {
        private static readonly List<string> PropertyNames = new List<string>();

        internal Shader(string name)
        {
            this.name = name;
        }

        /// <summary>Always true: there is no graphics card to ask.</summary>
        public bool isSupported => true;

        /// <summary>
        /// Ids here are list positions handed out in order of first use: the first name asked for
        /// gets 0, and a repeat gets its earlier id. Unity's ids follow no such order.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (!PropertyNames.Contains(name))
            {
                PropertyNames.Add(name);
            }
            return PropertyNames.IndexOf(name);
        }

        /// <summary>The name behind a property id, for display.</summary>
        public static string IDToName(int nameID) => PropertyNames[nameID];
    }

    public sealed class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Shader shader { get; }
        /// <summary>Each value set, by property id.</summary>
        public Dictionary<int, object> Properties { get; } = new Dictionary<int, object>();
        public HashSet<string> EnabledKeywords { get; } = new HashSet<string>();

        public void SetColor(int nameID, Color value) => Properties[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => Properties[nameID] = value;
        public void SetFloat(int nameID, float value) => Properties[nameID] = value;

        public void SetKeyword(in LocalKeyword keyword, bool value)
        {
            if (value)
            {
                EnabledKeywords.Add(keyword.name);
            }
            else
            {
                EnabledKeywords.Remove(keyword.name);
            }
        }
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public int mipmapCount { get; set; } = 1;
    }

    public sealed class RenderTexture : Texture
    {
    }

    public sealed class AssetBundle : Object
    {
        private const string ShaderLine = "Shader: ";
        private readonly string[] _shaderNames;

        private AssetBundle(string[] shaderNames)
        {
            _shaderNames = shaderNames;
        }

        /// <summary>Null for a missing file or one not in the stand-in's form.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            var lines = File.ReadAllLines(path).Where(line => line.Trim().Length > 0 && !line.StartsWith("#")).ToArray();
            if (!lines.All(line => line.StartsWith(ShaderLine)))
            {
                return null;
            }
            return new AssetBundle(lines.Select(line => line.Substring(ShaderLine.Length).Trim()).ToArray());
        }

        public T[] LoadAllAssets<T>() where T : Object => _shaderNames.Select(name => (Object)new Shader(name)).OfType<T>().ToArray();

        /// <summary>Frees the bundle; what was loaded from it stays.</summary>
        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    /// <summary>Plain values that the game sets.</summary>
    public static class QualitySettings
    {
        public static float shadowDistance { get; set; }
        public static int shadowCascades { get; set; }
        public static float lodBias { get; set; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);

        /// <summary>Equal within float rounding: a relative tolerance, with a tiny floor near zero.</summary>
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-40f);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0f, 0f, 0f, 1f);

        /// <summary>
        /// Unity prints each channel with three decimals, as in RGBA(1.000, 0.000, 0.000, 1.000),
        /// while this prints the floats in full.
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"RGBA({r}, {g}, {b}, {a})");
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public override string ToString() => FormattableString.Invariant($"({x}, {y}, {z}, {w})");
    }

    /// <summary>Only the identity matrix is ever used.</summary>
    public struct Matrix4x4
    {
        /// <summary>
        /// The struct has no fields, so identity is just the default value and every matrix prints
        /// as identity. In Unity, identity holds ones on its diagonal and differs from
        /// default(Matrix4x4).
        /// </summary>
        public static Matrix4x4 identity => new Matrix4x4();

        public override string ToString() => "identity";
    }
}
