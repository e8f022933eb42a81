using PixelBaseballDerby.Core;
using UnityEngine;

namespace PixelBaseballDerby.UI
{
    /// <summary>
    /// The derby's pixel-text HUD: the title card, the score line, the centre message and the
    /// pitch speed. Every line is stamped with the 3 x 5 pixel font into its own texture and shown
    /// by a sprite above the field, laid out in reference-resolution pixels around this object,
    /// which sits at the centre of the orthographic view.
    /// </summary>
    public sealed class Hud : MonoBehaviour
    {
        // Glyph cell size in font pixels; each character advances one column wider than its glyph
        // so neighbouring letters never touch.
        private const int GlyphWidth = 3;
        private const int GlyphHeight = 5;
        private const int GlyphAdvance = GlyphWidth + 1;

        // Pixels kept clear between the screen edge and the corner readouts.
        private const int Margin = 4;

        // Large lines are drawn at two screen pixels per font pixel.
        private const int SmallScale = 1;
        private const int LargeScale = 2;

        // A blinking prompt is lit for this part of each period, so it reads as "on" more than
        // "off" and is never hidden for long.
        private const float BlinkPeriod = 1.0f;
        private const float BlinkLitFraction = 0.6f;

        // Baselines (bottom edge of each line) as offsets from the screen centre. The centre
        // texts sit in the sky above the outfield wall, clear of the pitcher, batter and plate.
        private const int TitleNameY = 44;
        private const int TitleBestY = 30;
        private const int TitlePromptY = 18;
        private const int HeadlineY = 44;
        private const int DetailY = 32;
        private const int FooterY = 22;

        private Material _spriteMaterial;
        private RetroPalette _palette;
        private int _halfWidth;
        private int _halfHeight;

        private GameObject _title;
        private TextLine _titleName;
        private TextLine _titleBest;
        private TextLine _titlePrompt;
        private TextLine _score;
        private GameObject _message;
        private TextLine _headline;
        private TextLine _detail;
        private TextLine _footer;
        private TextLine _pitchSpeed;

        // The line that blinks, if any, and when its blinking started, so it always begins lit.
        private TextLine _blinking;
        private float _blinkStart;

        /// <summary>
        /// Builds the HUD's text objects, all empty. The reference size is the view in pixels
        /// (one world unit each), centred on this object.
        /// </summary>
        public void Initialize(Material spriteMaterial, RetroPalette palette, int referenceWidth, int referenceHeight)
        {
            _spriteMaterial = spriteMaterial;
            _palette = palette;
            _halfWidth = referenceWidth / 2;
            _halfHeight = referenceHeight / 2;

            int top = _halfHeight - Margin - GlyphHeight * SmallScale;

            _title = CreateGroup("Title");
            _titleName = CreateLine(_title.transform, "Name", LargeScale, PixelTextAlign.Center, 0, TitleNameY, _palette.Bright);
            _titleBest = CreateLine(_title.transform, "Best", SmallScale, PixelTextAlign.Center, 0, TitleBestY, _palette.Mid);
            _titlePrompt = CreateLine(_title.transform, "Prompt", SmallScale, PixelTextAlign.Center, 0, TitlePromptY, _palette.Bright);

            _score = CreateLine(transform, "Score", SmallScale, PixelTextAlign.Left, -_halfWidth + Margin, top, _palette.Bright);

            _message = CreateGroup("Message");
            _headline = CreateLine(_message.transform, "Headline", LargeScale, PixelTextAlign.Center, 0, HeadlineY, _palette.Bright);
            _detail = CreateLine(_message.transform, "Detail", SmallScale, PixelTextAlign.Center, 0, DetailY, _palette.Bright);
            _footer = CreateLine(_message.transform, "Footer", SmallScale, PixelTextAlign.Center, 0, FooterY, _palette.Mid);

            _pitchSpeed = CreateLine(transform, "PitchSpeed", SmallScale, PixelTextAlign.Right, _halfWidth - Margin, top, _palette.Bright);
        }

        /// <summary>
        /// The attract screen: the game's name, the best score and a blinking start prompt. The
        /// in-game texts are cleared, since no derby is running.
        /// </summary>
        public void ShowTitle(int bestScore)
        {
            _score.Clear();
            ClearMessage();
            ClearPitchSpeed();

            _titleName.SetText("PIXEL BASEBALL DERBY");
            _titleBest.SetText("BEST " + bestScore + " HOME RUNS");
            _titlePrompt.SetText("TAP OR SPACE TO START");
            StartBlinking(_titlePrompt);
        }

        /// <summary>
        /// The running score in the top-left corner; showing it also takes the title card down,
        /// because a score only exists once a derby has started.
        /// </summary>
        public void ShowScore(int homeRuns, int outs, int outsPerGame)
        {
            HideTitle();
            _score.SetText("HOME RUNS " + homeRuns + "   OUTS " + outs + "/" + outsPerGame);
        }

        /// <summary>
        /// The centre message: a large headline over a detail line and a footer. Empty strings
        /// leave their line blank. With <paramref name="blinkFooter"/> the footer blinks, for a
        /// footer that is a prompt waiting on the player (the game-over "tap to play again")
        /// rather than a stat.
        /// </summary>
        public void ShowMessage(string headline, string detail, string footer, bool blinkFooter)
        {
            HideTitle();
            _headline.SetText(headline);
            _detail.SetText(detail);
            _footer.SetText(footer);

            if (blinkFooter)
            {
                StartBlinking(_footer);
            }
            else if (_blinking == _footer)
            {
                StopBlinking();
            }
        }

        /// <summary>
        /// Removes the centre message.
        /// </summary>
        public void ClearMessage()
        {
            if (_blinking == _footer)
            {
                StopBlinking();
            }
            _headline.Clear();
            _detail.Clear();
            _footer.Clear();
        }

        /// <summary>
        /// The speed of the pitch in flight, in the top-right corner, rounded to whole mph.
        /// </summary>
        public void ShowPitchSpeed(float mph)
        {
            _pitchSpeed.SetText(Mathf.RoundToInt(mph) + " MPH");
        }

        /// <summary>
        /// Removes the pitch speed.
        /// </summary>
        public void ClearPitchSpeed()
        {
            _pitchSpeed.Clear();
        }

        private void Update()
        {
            if (_blinking == null)
            {
                return;
            }
            float phase = Mathf.Repeat(Time.time - _blinkStart, BlinkPeriod);
            _blinking.SetLit(phase < BlinkLitFraction * BlinkPeriod);
        }

        private void HideTitle()
        {
            if (_blinking == _titlePrompt)
            {
                StopBlinking();
            }
            _titleName.Clear();
            _titleBest.Clear();
            _titlePrompt.Clear();
        }

        private void StartBlinking(TextLine line)
        {
            // Only one prompt is ever on screen, so a new one simply takes over the blink.
            if (_blinking != null && _blinking != line)
            {
                _blinking.SetLit(true);
            }
            _blinking = line;
            _blinkStart = Time.time;
            line.SetLit(true);
        }

        private void StopBlinking()
        {
            if (_blinking != null)
            {
                _blinking.SetLit(true);
            }
            _blinking = null;
        }

        private GameObject CreateGroup(string objectName)
        {
            GameObject group = new GameObject(objectName);
            group.transform.SetParent(transform, false);
            return group;
        }

        private TextLine CreateLine(Transform parent, string objectName, int scale, PixelTextAlign align, int anchorX, int baselineY, Color32 color)
        {
            GameObject child = new GameObject(objectName);
            child.transform.SetParent(parent, false);
            SpriteRenderer renderer = child.AddComponent<SpriteRenderer>();
            renderer.sortingOrder = SortingOrders.Hud;
            if (_spriteMaterial != null)
            {
                renderer.sharedMaterial = _spriteMaterial;
            }
            return new TextLine(renderer, scale, align, anchorX, baselineY, color, _palette.Background);
        }

        /// <summary>
        /// One line of pixel text: a sprite whose texture is re-stamped whenever the text changes.
        /// </summary>
        private sealed class TextLine
        {
            private readonly SpriteRenderer _renderer;
            private readonly int _scale;
            private readonly PixelTextAlign _align;
            private readonly int _anchorX;
            private readonly int _baselineY;
            private readonly Color32 _color;
            private readonly Color32 _shadow;
            private string _text = string.Empty;
            private bool _lit = true;

            public TextLine(SpriteRenderer renderer, int scale, PixelTextAlign align, int anchorX, int baselineY, Color32 color, Color32 shadow)
            {
                _renderer = renderer;
                _scale = scale;
                _align = align;
                _anchorX = anchorX;
                _baselineY = baselineY;
                _color = color;
                _shadow = shadow;
                _renderer.enabled = false;
            }

            public void SetText(string text)
            {
                text = text ?? string.Empty;
                if (text == _text && (_renderer.sprite != null || text.Length == 0))
                {
                    return;
                }
                Release();
                _text = text;
                if (text.Length == 0)
                {
                    _renderer.enabled = false;
                    return;
                }

                Texture2D texture = Stamp(text);
                _renderer.sprite = PixelArt.CreateSprite(texture, Vector2.zero);

                // The pivot is the bottom-left corner, so alignment is applied by shifting the
                // object; halving in whole pixels keeps a centred line with an odd width on the
                // texel grid.
                int left = _anchorX;
                if (_align == PixelTextAlign.Center)
                {
                    left -= texture.width / 2;
                }
                else if (_align == PixelTextAlign.Right)
                {
                    left -= texture.width;
                }
                _renderer.transform.localPosition = PixelArt.Snap(left, _baselineY);
                _renderer.enabled = _lit;
            }

            public void Clear()
            {
                SetText(string.Empty);
            }

            /// <summary>
            /// Shows or hides the line without dropping its text, for blinking.
            /// </summary>
            public void SetLit(bool lit)
            {
                _lit = lit;
                _renderer.enabled = lit && _text.Length > 0;
            }

            private void Release()
            {
                Sprite old = _renderer.sprite;
                if (old == null)
                {
                    return;
                }
                _renderer.sprite = null;
                // Textures are not collected with their sprites, so each re-stamp frees the last
                // one or every score change would leak a texture.
                Texture2D oldTexture = old.texture;
                Object.Destroy(old);
                if (oldTexture != null)
                {
                    Object.Destroy(oldTexture);
                }
            }

            /// <summary>
            /// Stamps the text into a new texture with a one-pixel drop shadow down and to the
            /// right, so bright lines stay readable where they cross the field's bright lines.
            /// </summary>
            private Texture2D Stamp(string text)
            {
                int textWidth = (text.Length * GlyphAdvance - 1) * _scale;
                int textHeight = GlyphHeight * _scale;
                int width = textWidth + 1;
                int height = textHeight + 1;

                // Text sits one row up from the bottom, leaving that row for the shadow; an
                // all-transparent buffer is the default value of Color32.
                Color32[] pixels = new Color32[width * height];
                for (int pass = 0; pass < 2; pass++)
                {
                    bool shadow = pass == 0;
                    Color32 color = shadow ? _shadow : _color;
                    int offsetX = shadow ? 1 : 0;
                    int offsetY = shadow ? 0 : 1;
                    for (int i = 0; i < text.Length; i++)
                    {
                        string pattern = PixelFont.Pattern(text[i]);
                        int cellX = i * GlyphAdvance * _scale + offsetX;
                        for (int row = 0; row < GlyphHeight; row++)
                        {
                            for (int col = 0; col < GlyphWidth; col++)
                            {
                                if (pattern[row * GlyphWidth + col] != 'X')
                                {
                                    continue;
                                }
                                // Pattern row 0 is the glyph's top, and texture rows count up
                                // from the bottom.
                                int cellY = (GlyphHeight - 1 - row) * _scale + offsetY;
                                for (int sy = 0; sy < _scale; sy++)
                                {
                                    for (int sx = 0; sx < _scale; sx++)
                                    {
                                        pixels[(cellY + sy) * width + cellX + col * _scale + sx] = color;
                                    }
                                }
                            }
                        }
                    }
                }

                Texture2D texture = PixelArt.CreateTexture(width, height);
                // Named after its text so the frame debugger and memory profiler show what each
                // HUD texture says.
                texture.name = text;
                texture.SetPixels32(pixels);
                // Unlike PixelArt.FromPixels the CPU copy is kept: a line is a few hundred pixels,
                // and a readable texture lets the drawn text be read back.
                texture.Apply(false, false);
                return texture;
            }
        }
    }
}
