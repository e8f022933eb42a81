/*
 * Builds four batter sprites from row-string patterns with PixelArt.FromPattern, places its
 * renderer at the projected batter position, and animates a swing by elapsed time. BeginSwing
 * records Time.time and shows the load pose at once. Update then chooses load, contact or
 * follow-through from the elapsed time and stops after contact time, leaving the follow-through
 * shown until ResetStance restores the stance. Initialize must run before ResetStance or
 * BeginSwing, since both use the renderer it adds.
 */
using PixelBaseballDerby.Core;
using UnityEngine;

namespace PixelBaseballDerby.Gameplay
{
    // The batter is drawn from pixel-art strings rather than image assets.
    public sealed class Batter : MonoBehaviour
    {
        /// <summary>
        /// ArtWidth and FeetColumn give the sprite anchor (10/32, 0) = (0.3125, 0) passed to every
        /// pattern.
        /// </summary>
        private const float ArtWidth = 32f;
        private const float FeetColumn = 10f;
        /// <summary>
        /// These are swing phase boundaries in seconds since BeginSwing: load until 0.04, contact
        /// until 0.16, and follow-through afterwards.
        /// </summary>
        private const float LoadEnd = 0.04f;
        private const float ContactEnd = 0.16f;

        /// <summary>
        /// Each of the four patterns has 25 rows. The later ones start with empty strings to reach
        /// that row count, so all share the same height and anchor.
        /// </summary>
        private static readonly string[] StanceArt =
        {
            "..G",
            "...G",
            "....G",
            ".....G",
            "......G..GGGG",
            ".......G.GGGGGG",
            "........GGGGdG",
            "........gGGGG",
            ".......ggGGGG",
            "........GGGGGG",
            ".......GGGGGGG",
            ".......GGGGGGG",
            "........GGGGGG",
            "........GGGGGG",
            "........dddddd",
            "........GGGGGG",
            ".......GGGGGGG",
            "......GGG...GGG",
            ".....GGG.....GG",
            ".....GG......GG",
            ".....GG.......GG",
            ".....GG.......GG",
            ".....GG.......GG",
            "....GGG.......GGG",
            "....ddd.......dddd"
        };

        private static readonly string[] LoadArt =
        {
            "",
            "",
            "",
            "",
            ".........GGGG",
            ".........GGGGGG",
            ".........GGGdG",
            "GGGGGGGG.GGGG",
            "........ggGGGG",
            "........GGGGGG",
            ".......GGGGGGG",
            ".......GGGGGGG",
            "........GGGGGG",
            "........GGGGGG",
            "........dddddd",
            "........GGGGGG",
            ".......GGGGGGG",
            "......GGG...GGG",
            ".....GGG......GG",
            ".....GG........GG",
            ".....GG........GG",
            ".....GG........GG",
            ".....GG........GG",
            "....GGG........GGG",
            "....ddd........dddd"
        };

        private static readonly string[] ContactArt =
        {
            "",
            "",
            "",
            "",
            ".........GGGG",
            ".........GGGGGG",
            ".........GGGdG",
            ".........GGGG",
            "........GGGGGG",
            ".......GGGGGGGG",
            ".......GGGGGGGGGgg",
            ".......GGGGGGG..ggGGGGGGGGGGGGGG",
            "........GGGGGG.........dGGGGGGGG",
            "........GGGGGG",
            "........dddddd",
            "........GGGGGG",
            ".......GGGGGGG",
            "......GGG..GGGG",
            ".....GGG.....GGG",
            ".....GG.......GG",
            "....GG........GG",
            "....GG.........GG",
            "....GG.........GG",
            "...GGG.........GGG",
            "...ddd.........dddd"
        };

        private static readonly string[] FollowThroughArt =
        {
            "",
            "GG",
            "..GGG",
            ".....GGG",
            "........GGGGG",
            ".........GGGGGG",
            ".........GGGdG",
            ".........GGGG",
            "........GGGGGG",
            ".......GGGGGGGG",
            ".......GGGGGGGG",
            ".......GGGGGGG",
            "........GGGGGG",
            "........GGGGGG",
            "........dddddd",
            "........GGGGGG",
            ".......GGGGGGG",
            "......GGG..GGGG",
            ".....GGG.....GGG",
            ".....GG.......GG",
            "....GG........GG",
            "....GG.........GG",
            "....GG.........GG",
            "...GGG.........GGG",
            "...ddd.........dddd"
        };

        private SpriteRenderer _renderer;
        private Sprite _stance;
        private Sprite _load;
        private Sprite _contact;
        private Sprite _followThrough;
        private float _swingStartTime;
        private bool _isSwinging;

        public void Initialize(GameSettings settings, FieldProjection projection, Material material)
        {
            Vector2 anchor = new Vector2(FeetColumn / ArtWidth, 0f);
            _stance = PixelArt.FromPattern(StanceArt, settings.Palette, anchor);
            _load = PixelArt.FromPattern(LoadArt, settings.Palette, anchor);
            _contact = PixelArt.FromPattern(ContactArt, settings.Palette, anchor);
            _followThrough = PixelArt.FromPattern(FollowThroughArt, settings.Palette, anchor);

            _renderer = gameObject.AddComponent<SpriteRenderer>();
            // Order 20 sits between the shadow (5) and the ball (30) drawn by BallView.
            _renderer.sortingOrder = 20;
            if (material != null) _renderer.sharedMaterial = material;

            Vector2 feet = projection.ToScreen(settings.BatterPosition);
            transform.localPosition = PixelArt.Snap(feet.x, feet.y);
            // The scale applies to the whole object, so the art is enlarged by BatterArtScale
            // around the snapped feet position.
            transform.localScale = new Vector3(settings.BatterArtScale, settings.BatterArtScale, 1f);

            ResetStance();
        }

        public void ResetStance()
        {
            _isSwinging = false;
            _renderer.sprite = _stance;
        }

        public void BeginSwing()
        {
            // Time.time is scaled game time, so the swing timeline follows Time.timeScale.
            _swingStartTime = Time.time;
            _isSwinging = true;
            _renderer.sprite = _load;
        }

        private void Update()
        {
            if (!_isSwinging) return;
            float elapsed = Time.time - _swingStartTime;
            // For example, 0.1 s after BeginSwing is past 0.04 but under 0.16, so the contact
            // sprite shows.
            Sprite sprite = elapsed < LoadEnd ? _load : (elapsed < ContactEnd ? _contact : _followThrough);
            // The follow-through sprite is still assigned on this frame before later Updates
            // return early.
            if (elapsed >= ContactEnd) _isSwinging = false;
            if (_renderer.sprite != sprite) _renderer.sprite = sprite;
        }
    }
}
