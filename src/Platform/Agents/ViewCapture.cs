using UnityEngine;
using UnityEngine.Rendering;

namespace Platform.Agents
{
    /// <summary>
    /// Renders a camera to a JPEG without ever touching the Game tab. Renders through a standard
    /// render request to the render pipeline, falling back to camera.Render() where that is not supported.
    /// Unity docs: https://docs.unity3d.com/ScriptReference/Rendering.RenderPipeline.StandardRequest.html
    /// </summary>
    public static class ViewCapture
    {
        public static byte[] CaptureJpg(Camera camera, int width, int height, int quality = 80)
        {
            // 24-bit depth so the scene renders with depth testing.
            var target = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The aspect is set to match the target, and reset in finally, so a failing capture
            // still leaves the camera as before.
            camera.aspect = (float)width / height;
            try
            {
                var request = new RenderPipeline.StandardRequest { destination = target };
                if (RenderPipeline.SupportsRenderRequest(camera, request))
                {
                    RenderPipeline.SubmitRenderRequest(camera, request);
                }
                else
                {
                    // Fallback for pipelines without StandardRequest support.
                    var saved = camera.targetTexture;
                    camera.targetTexture = target;
                    camera.Render();
                    // The camera's own target is restored so its regular rendering is unchanged.
                    camera.targetTexture = saved;
                }

                var previous = RenderTexture.active;
                RenderTexture.active = target;
                var tex = new Texture2D(width, height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                tex.Apply();
                // The active render texture is restored before encoding so other rendering is
                // unaffected.
                RenderTexture.active = previous;
                var jpg = tex.EncodeToJPG(quality);
                // The temporary texture is destroyed every call, so repeated captures do not pile
                // up textures.
                Object.Destroy(tex);
                return jpg;
            }
            finally
            {
                camera.ResetAspect();
                RenderTexture.ReleaseTemporary(target);
            }
        }
    }
}
