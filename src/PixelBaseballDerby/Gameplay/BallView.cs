/*
 * Draws the ball and its ground shadow as two child SpriteRenderers positioned through the
 * FieldProjection. The ball's pixel size comes from depth while it is pitched and from horizontal
 * distance once it is hit. Initialize must run before any Show or Hide call, because it builds the
 * renderers and the per-diameter sprites.
 */
using PixelBaseballDerby.Core;
using UnityEngine;

namespace PixelBaseballDerby.Gameplay
{
    // Scales the ball from one to eight pixels and draws a drop shadow beneath it.
    public sealed class BallView : MonoBehaviour
    {
        private const int MaxDiameter = 8;

        /// <summary>
        /// Both arrays are indexed by diameter from 1 to 8. Slot 0 stays empty because Show clamps
        /// the diameter to at least 1.
        /// </summary>
        private readonly Sprite[] _ballSprites = new Sprite[MaxDiameter + 1];
        private readonly Sprite[] _shadowSprites = new Sprite[MaxDiameter + 1];
        private GameSettings _settings;
        private FieldProjection _projection;
        private SpriteRenderer _ball;
        private SpriteRenderer _shadow;
        private float _plateDepth;

        public void Initialize(GameSettings settings, FieldProjection projection, Material material)
        {
            _settings = settings;
            _projection = projection;
            // This is the reference depth of a fixed point near the plate. A pitched ball at this
            // depth is drawn at PitchBallMaxDiameter.
            _plateDepth = projection.Depth(new Vector3(0f, 0.8f, 0.5f));
            for (int diameter = 1; diameter <= MaxDiameter; diameter++)
            {
                _ballSprites[diameter] = PixelArt.Disc(diameter, settings.Palette.Bright);
                _shadowSprites[diameter] = PixelArt.Block(diameter, 1, settings.Palette.Background);
            }
            _ball = CreateRenderer("Ball", 30, material);
            _shadow = CreateRenderer("Shadow", 5, material);
            Hide();
        }

        public void ShowPitch(Vector3 position)
        {
            float depth = _projection.Depth(position);
            // The size grows as the ball nears. With exponent 1 and a maximum of 8, a ball at
            // twice the reference depth gets 4 pixels.
            float size = _settings.PitchBallMaxDiameter * Mathf.Pow(_plateDepth / depth, _settings.PitchBallPerspectiveExponent);
            Show(position, Mathf.RoundToInt(size));
        }

        public void ShowHit(Vector3 position)
        {
            float through = Mathf.Clamp01(BallFlight.HorizontalDistance(position) / _settings.HitBallShrinkDistance);
            // The size shrinks from HitBallMaxDiameter to 1 pixel as the distance reaches
            // HitBallShrinkDistance, then stays at 1.
            float size = Mathf.Lerp(_settings.HitBallMaxDiameter, 1f, Mathf.Pow(through, _settings.HitBallShrinkExponent));
            Show(position, Mathf.RoundToInt(size));
        }

        public void Hide()
        {
            _ball.enabled = false;
            _shadow.enabled = false;
        }

        private void Show(Vector3 position, int diameter)
        {
            diameter = Mathf.Clamp(diameter, 1, MaxDiameter);
            Vector2 screen = _projection.ToScreen(position);
            float half = diameter * 0.5f;

            _ball.sprite = _ballSprites[diameter];
            // Subtracting half the diameter centers the sprite on the projected point.
            _ball.transform.localPosition = PixelArt.Snap(screen.x - half, screen.y - half);
            _ball.enabled = true;

            // The shadow is a one-pixel-tall bar of the same width under the ball's ground
            // projection. Its sorting order of 5 keeps it below the ball at 30.
            Vector2 ground = _projection.ToScreen(new Vector3(position.x, 0f, position.z));
            _shadow.sprite = _shadowSprites[diameter];
            _shadow.transform.localPosition = PixelArt.Snap(ground.x - half, ground.y);
            _shadow.enabled = true;
        }

        private SpriteRenderer CreateRenderer(string objectName, int sortingOrder, Material material)
        {
            GameObject child = new GameObject(objectName);
            child.transform.SetParent(transform, false);
            SpriteRenderer renderer = child.AddComponent<SpriteRenderer>();
            renderer.sortingOrder = sortingOrder;
            if (material != null) renderer.sharedMaterial = material;
            return renderer;
        }
    }
}
