// Plain stand-in for the Unity engine (part: materials, shaders and property blocks), written from the
// project's callers, not Unity's code. Properties are kept by id; nothing is compiled or drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A shader by name. Every name is found, so the project's render pipeline shaders are always there.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        Shader(string name) { this.name = name; }

        /// <summary>The queue its materials draw in: transparent and sprite shaders after the opaque ones.</summary>
        public int renderQueue =>
            name.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Sprite", StringComparison.OrdinalIgnoreCase) >= 0
                ? 3000 : 2000;

        /// <summary>The shader of that name; null only for an empty name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (shaders)
            {
                if (!shaders.TryGetValue(name, out var shader) || shader == null)
                    shaders[name] = shader = new Shader(name);
                return shader;
            }
        }

        /// <summary>A stable id per property name, the same for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            name ??= "";
            lock (ids)
            {
                if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    /// <summary>A shader with property values and keywords.</summary>
    public class Material : Object
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        int queue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "new Material needs a shader");
            this.shader = shader;
        }

        /// <summary>A copy of another material: its shader, values, keywords and queue.</summary>
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        // The render pipeline's shaders name their main colour differently from the built-in ones.
        bool PipelineShader => shader != null && shader.name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal)
                                              && shader.name.IndexOf("/2D/", StringComparison.Ordinal) < 0;
        string MainColorName => PipelineShader ? "_BaseColor" : "_Color";

        public Color color { get => GetColor(MainColorName); set => SetColor(MainColorName, value); }

        /// <summary>The queue it draws in; -1 (the default) means the shader's.</summary>
        public int renderQueue
        {
            get => queue >= 0 ? queue : shader?.renderQueue ?? 2000;
            set => queue = value;
        }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        /// <summary>The colour set under that id; an unset main colour is white, any other black.</summary>
        public Color GetColor(int nameID) =>
            values.TryGetValue(nameID, out var v) && v is Color c ? c : IsMainColor(nameID) ? Color.white : Color.black;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => values[nameID] = value;

        public void CopyPropertiesFromMaterial(Material source)
        {
            if (source == null) return;
            values.Clear();
            foreach (var p in source.values) values[p.Key] = p.Value;
            keywords.Clear();
            keywords.UnionWith(source.keywords);
            queue = source.queue;
        }

        static readonly int ColorId = Shader.PropertyToID("_Color"), BaseColorId = Shader.PropertyToID("_BaseColor");

        static bool IsMainColor(int nameID) => nameID == ColorId || nameID == BaseColorId;
    }

    /// <summary>Per-renderer overrides of material properties.</summary>
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => values[nameID] = value;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => values[nameID] = value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            if (other == null) return;
            foreach (var p in other.values) values[p.Key] = p.Value;
        }
    }
}
