// Plain stand-in for the Unity engine (part: cameras, renderers, lights and the render pipeline's types),
// written from the project's callers, not Unity's code. Nothing is drawn: these types keep their state, and a
// camera render leaves its background colour in the target texture.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Color = 2, Depth = 3, Nothing = 4 }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }

    public enum LightShadows { None, Hard, Soft }

    public enum SpriteMeshType { FullRect, Tight }

    /// <summary>A camera: its projection and clear settings. Render fills its target with the background colour.</summary>
    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();

        float? aspectOverride;

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }

        /// <summary>Width over height: set explicitly, or taken from the target texture, else from the screen.</summary>
        public float aspect
        {
            get => aspectOverride ?? (float)pixelWidth / Mathf.Max(1, pixelHeight);
            set => aspectOverride = value;
        }

        /// <summary>Goes back to the aspect of the target texture or the screen.</summary>
        public void ResetAspect() => aspectOverride = null;

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>The enabled camera on an active object tagged MainCamera, else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (var c in cameras)
                {
                    if (!c.isActiveAndEnabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    if (first == null) first = c;
                }
                return first;
            }
        }

        internal override void OnAdded()
        {
            base.OnAdded();
            cameras.Add(this);
        }

        internal override void DestroyComponent(bool wasActive)
        {
            cameras.Remove(this);
            base.DestroyComponent(wasActive);
        }

        /// <summary>
        /// Renders once into the target texture. No scene is drawn here: clearing is what is left, so the target
        /// holds the background colour (Depth and Nothing leave it as it was).
        /// </summary>
        public void Render()
        {
            if (targetTexture == null) return;
            if (clearFlags == CameraClearFlags.Depth || clearFlags == CameraClearFlags.Nothing) return;
            targetTexture.Fill(backgroundColor);
        }

        /// <summary>
        /// A world point in pixels, (0,0) at the bottom left; z is the distance in front of the camera along its
        /// forward, negative behind it.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight, halfWidth;
            if (orthographic)
            {
                halfHeight = orthographicSize;
                halfWidth = halfHeight * aspect;
            }
            else
            {
                // The field of view is the vertical angle; the half extent grows with the distance.
                halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
                halfWidth = halfHeight * aspect;
            }
            if (halfHeight == 0f) return new Vector3(pixelWidth * 0.5f, pixelHeight * 0.5f, local.z);
            var vx = (local.x / halfWidth + 1f) * 0.5f;
            var vy = (local.y / halfHeight + 1f) * 0.5f;
            return new Vector3(vx * pixelWidth, vy * pixelHeight, local.z);
        }
    }

    /// <summary>Something drawn: its materials, sorting, property block and bounds.</summary>
    public class Renderer : Component
    {
        Material shared;
        bool instanced;
        MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;

        /// <summary>The drawn shape's bounds in the object's local space (a unit cube unless set).</summary>
        internal virtual Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);

        /// <summary>The world-space box around the local bounds, through the object's transform.</summary>
        public Bounds bounds
        {
            get
            {
                var local = localBounds;
                var min = local.min;
                var max = local.max;
                var result = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (var i = 1; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                    result.Encapsulate(transform.TransformPoint(corner));
                }
                return result;
            }
        }

        public Material sharedMaterial
        {
            get => shared;
            set { shared = value; instanced = false; }
        }

        /// <summary>This renderer's own copy of its material, made on first use as the engine does.</summary>
        public Material material
        {
            get
            {
                if (!instanced)
                {
                    shared = shared != null ? new Material(shared) : new Material(Shader.Find("Standard"));
                    instanced = true;
                }
                return shared;
            }
            set { shared = value; instanced = true; }
        }

        public int sortingOrder { get; set; }

        /// <summary>Copies this renderer's overrides into the given block.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            properties.CopyFrom(block);
        }

        /// <summary>Keeps a copy of the block's overrides; null clears them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block ??= new MaterialPropertyBlock();
            block.CopyFrom(properties);
        }
    }

    public class MeshRenderer : Renderer { }

    /// <summary>A shape's data; only its bounds are kept.</summary>
    public class Mesh : Object
    {
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    /// <summary>Draws a sprite; its bounds are the sprite's.</summary>
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        internal override Bounds localBounds
        {
            get => sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    /// <summary>A trail behind a moving object: its settings only.</summary>
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;

        /// <summary>Removes the points laid so far; nothing is kept here, so there is nothing to remove.</summary>
        public void Clear() { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// The render pipeline's entry points that ViewCapture calls. No pipeline here takes render requests, so
    /// SupportsRenderRequest is false and callers render with Camera.Render.
    /// </summary>
    public abstract class RenderPipeline
    {
        /// <summary>A request to render a camera into a texture.</summary>
        public class StandardRequest
        {
            public RenderTexture destination;
        }

        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => false;

        /// <summary>Never reached: SupportsRenderRequest says no, so callers render the camera themselves.</summary>
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>The pipeline's per-camera settings: which of the pipeline's renderers draws the camera.</summary>
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public void SetRenderer(int index) { }
    }

    /// <summary>The 2D pixel-perfect camera's settings: kept, not applied.</summary>
    public class PixelPerfectCamera : MonoBehaviour
    {
        public enum GridSnapping { None, PixelSnapping, UpscaleRenderTexture }
        public enum CropFrame { None, Pillarbox, Letterbox, Windowbox, StretchFill }

        public int assetsPPU { get; set; } = 100;
        public int refResolutionX { get; set; } = 320;
        public int refResolutionY { get; set; } = 180;
        public GridSnapping gridSnapping { get; set; }
        public CropFrame cropFrame { get; set; }
    }
}
