/*
 * Creates a root GameObject at the given origin, adds a GameController, and initializes it with
 * four settings assets and the camera before returning it. Each asset is looked up under a
 * PixelBaseballDerby path in Resources. A missing asset is logged as a warning and replaced by a
 * new instance that carries the type's serialized field defaults.
 */
using PixelBaseballDerby.Gameplay;
using UnityEngine;

namespace PixelBaseballDerby.Core
{
    /// <summary>
    /// Builds the game root at runtime from settings assets in a Resources folder,
    /// falling back to default settings when an asset is missing.
    /// </summary>
    public static class GameBootstrap
    {
        public static GameController Launch(Vector3 origin, Camera camera)
        {
            var root = new GameObject("Pixel Baseball Derby") { transform = { position = origin } };
            var controller = root.AddComponent<GameController>();
            controller.Initialize(
                Load<GameSettings>("GameSettings"),
                Load<PhysicsSettings>("PhysicsSettings"),
                Load<PitchSettings>("PitchSettings"),
                Load<SwingSettings>("SwingSettings"),
                camera);
            return controller;
        }

        private static T Load<T>(string assetName) where T : ScriptableObject
        {
            var asset = Resources.Load<T>("PixelBaseballDerby/" + assetName);
            if (asset != null)
            {
                return asset;
            }

            Debug.LogWarning("Settings asset 'PixelBaseballDerby/" + assetName +
                             "' not found in a Resources folder. Using defaults.");
            // The instance lives only in memory and is not written back as an asset, so each
            // launch with a missing asset builds a new default copy.
            return ScriptableObject.CreateInstance<T>();
        }
    }
}
