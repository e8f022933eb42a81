/*
 * Builds three pixel-art poses from string patterns and the game palette, places the sprite at the
 * mound's projected screen position, and animates one throw at a time. BeginWindup stores the
 * windup start and release times and switches throwing on. Update then compares Time.time against
 * those times to pick idle, kick or release, and falls back to idle once the follow-through ends.
 * Initialize must run first, because ResetPose and a throwing Update both use the renderer it
 * adds.
 */
using PixelBaseballDerby.Core;
using UnityEngine;

namespace PixelBaseballDerby.Gameplay
{
    /// <summary>
    /// Pixel pitcher on the mound. It stays idle through the start of the windup,
    /// kicks into the delivery part way to release, then holds the release pose
    /// briefly. Pose swaps run in Update from the pitch timings and Time.time.
    /// </summary>
    public sealed class Pitcher : MonoBehaviour
    {
        private const int ArtScale = 2;
        private const float FollowThroughTime = 0.25f;

        private static readonly string[] IdleArt =
        {
            "..GG...",
            "..GG...",
            ".GGGG..",
            "G.GG.G.",
            "..GG...",
            "..dd...",
            ".G..G..",
            ".G..G..",
            "GG..GG."
        };

        private static readonly string[] KickArt =
        {
            "..GG...",
            "..GG...",
            ".GGGG..",
            "..GGG..",
            "..GG...",
            "..ddGG.",
            ".G..G..",
            ".G.....",
            "GG....."
        };

        private static readonly string[] ReleaseArt =
        {
            "G.GG...",
            ".GGG...",
            "..GGGG.",
            "..GG..G",
            "..GG...",
            "..dd...",
            ".G...G.",
            "G.....G",
            "G.....G"
        };

        private SpriteRenderer _renderer;
        private Sprite _idle;
        private Sprite _kick;
        private Sprite _release;
        private float _releaseTime;
        private float _windupStart;
        private bool _isThrowing;

        public void Initialize(GameSettings settings, FieldProjection projection, Material material)
        {
            // The patterns are seven columns wide and the body occupies columns 2 and 3, so an x
            // of 3/7 falls midway across the body.
            var footAnchor = new Vector2(3f / 7f, 0f);
            _idle = PixelArt.FromPattern(IdleArt, settings.Palette, footAnchor);
            _kick = PixelArt.FromPattern(KickArt, settings.Palette, footAnchor);
            _release = PixelArt.FromPattern(ReleaseArt, settings.Palette, footAnchor);

            _renderer = gameObject.AddComponent<SpriteRenderer>();
            _renderer.sortingOrder = 10;
            if (material != null)
            {
                _renderer.sharedMaterial = material;
            }

            // The mound is a field point at x 0, at MoundHeight above the ground and MoundDistance
            // away; it is projected to screen space and then snapped to the pixel grid.
            Vector2 normal = projection.ToScreen(new Vector3(0f, settings.MoundHeight, settings.MoundDistance));
            transform.localPosition = PixelArt.Snap(normal.x, normal.y);
            // Only x and y are scaled by ArtScale; z stays 1.
            transform.localScale = new Vector3(ArtScale, ArtScale, 1f);

            ResetPose();
        }

        public void ResetPose()
        {
            _isThrowing = false;
            _renderer.sprite = _idle;
        }

        public void BeginWindup(float startTime, float releaseTime)
        {
            _windupStart = startTime;
            _releaseTime = releaseTime;
            _isThrowing = true;
        }

        private void Update()
        {
            if (!_isThrowing)
            {
                return;
            }

            float now = Time.time;
            // The kick starts 35% of the way from windup start to release. For example, a start of
            // 10.0 s and a release of 11.0 s give a kickTime of 10.35 s.
            float kickTime = Mathf.Lerp(_windupStart, _releaseTime, 0.35f);

            Sprite pose;
            if (now < kickTime)
            {
                pose = _idle;
            }
            else if (now < _releaseTime)
            {
                pose = _kick;
            }
            else if (now < _releaseTime + FollowThroughTime)
            {
                // The release pose holds for FollowThroughTime after release, so with a release at
                // 11.0 s it shows until 11.25 s.
                pose = _release;
            }
            else
            {
                pose = _idle;
                // Clearing the flag ends the throw, so Update returns early until the next
                // BeginWindup.
                _isThrowing = false;
            }

            // The sprite is assigned only when the pose changes, not on every frame of the throw.
            if (_renderer.sprite != pose)
            {
                _renderer.sprite = pose;
            }
        }
    }
}
