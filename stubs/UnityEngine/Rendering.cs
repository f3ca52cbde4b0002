/*
 * Engine stand-in: command buffers. A buffer records its calls in order, with their arguments, for
 * the start program and the tests to read back; nothing is drawn.
 */
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        BeforeImageEffectsOpaque = 8
    }

    public enum BuiltinRenderTextureType
    {
        CameraTarget = 2
    }

    public readonly struct LocalKeyword
    {
        public LocalKeyword(Shader shader, string name)
        {
            // The shader argument is ignored and only the name is kept, while Unity's LocalKeyword
            // belongs to the shader it was made for.
            this.name = name;
        }

        public string name { get; }
    }

    /// <summary>A built-in target or a temporary one by its property id; shown by name.</summary>
    public readonly struct RenderTargetIdentifier
    {
        private readonly BuiltinRenderTextureType? _builtin;
        private readonly int _nameID;

        public RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            _builtin = type;
            _nameID = -1;
        }

        public RenderTargetIdentifier(int nameID)
        {
            _builtin = null;
            _nameID = nameID;
        }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);

        public override string ToString() => _builtin?.ToString() ?? Shader.IDToName(_nameID);
    }

    public sealed class CommandBuffer
    {
        private readonly List<Command> _commands = new List<Command>();

        public string name { get; set; }
        public IReadOnlyList<Command> Commands => _commands;

        public void Clear() => _commands.Clear();
        public void Release() => _commands.Clear();

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) =>
            Record(nameof(GetTemporaryRT), new RenderTargetIdentifier(nameID), width, height, depthBuffer, filter, format);

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Record(nameof(Blit), source, dest);
        public void SetRenderTarget(RenderTargetIdentifier rt) => Record(nameof(SetRenderTarget), rt);

        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount) =>
            Record(nameof(DrawProcedural), matrix, material, shaderPass, topology, vertexCount);

        public void ReleaseTemporaryRT(int nameID) => Record(nameof(ReleaseTemporaryRT), new RenderTargetIdentifier(nameID));

        private void Record(string command, params object[] args) => _commands.Add(new Command(command, args));

        public sealed class Command
        {
            internal Command(string name, object[] args)
            {
                Name = name;
                Args = args;
            }

            public string Name { get; }
            public object[] Args { get; }

            public override string ToString() => Name + "(" + string.Join(", ", Args) + ")";
        }
    }
}
