using PixelBaseballDerby.Core;
using PixelBaseballDerby.UI;
using UnityEngine;

namespace PixelBaseballDerby.Gameplay
{
    /// <summary>
    /// Draws the ballpark into a 512 x 288 background image with the same projection the ball uses,
    /// so every foul pole, foul line, and distance marker sits exactly where it is simulated.
    /// </summary>
    public sealed class FieldPainter
    {
        public const int Width = 512;
        public const int Height = 288;

        // Distances in meters.
        private const float BaseDistance = 27.43f;       // 90 ft
        private const float RubberDistance = 18.44f;     // 60 ft 6 in
        private const float InfieldArcRadius = 29f;
        private const float HomeDirtRadius = 4f;
        private const float MoundRadius = 2.7f;
        private const float PlateHalfWidth = 0.216f;     // home plate width is 17 inches
        private const float WarningTrackWidth = 4.6f;    // 15 feet

        private const float FoulPoleHeight = 12f;
        private const int MarkerScale = 2;
        private const float PoleMarkerInset = 4f;        // degrees

        // Fence distance marker positions, as fractions of the foul line angle.
        private static readonly float[] MarkerPositions = { -1f, -0.5f, 0f, 0.5f, 1f };

        private Color32[] _pixels;
        private FieldProjection _projection;
        private PhysicsSettings _physics;
        private RetroPalette _palette;
        private float _wallHeight;

        /// <summary>
        /// Builds a painter bound to one projection and physics setup, so the drawn field matches
        /// the simulated one. Each call to Paint allocates a fresh buffer.
        /// </summary>
        public FieldPainter(GameSettings settings, PhysicsSettings physics, FieldProjection projection)
        {
            _projection = projection;
            _physics = physics;
            _palette = settings.Palette;
            // The wall is drawn slightly oversized so it reads on a 512 x 288 grid.
            _wallHeight = physics.FenceHeight * settings.WallDisplayScale;
        }

        /// <summary>
        /// Returns a new row-major buffer of Width x Height pixels, row 0 first. Draw order
        /// matters: later passes overwrite earlier ones, so the ground comes first and the strike
        /// zone and power box end on top.
        /// </summary>
        public Color32[] Paint(PitchSettings pitch, SwingSettings swing)
        {
            _pixels = new Color32[Width * Height];
            Color32 sky = _palette.Background;
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = sky;

            DrawGround();
            DrawStars();
            DrawDiamond();
            DrawPlateArea();
            DrawFence();
            DrawStrikeZone(pitch.ContactPlaneZ);
            DrawPowerZone(pitch.ContactPlaneZ, swing);

            // The buffer reference is dropped after painting so the painter keeps no hold on the
            // returned array.
            Color32[] result = _pixels;
            _pixels = null;
            return result;
        }

        private void DrawGround()
        {
            for (int py = 0; py < Height; py++)
            {
                for (int px = 0; px < Width; px++)
                {
                    // The +0.5 samples each pixel at its center, in the plate-centered screen
                    // space the projection uses.
                    Vector2 screen = new Vector2(px - Width / 2f + 0.5f, py - Height / 2f + 0.5f);
                    // Pixels above the horizon have no ground point and keep the sky color.
                    if (!_projection.TryGroundPoint(screen, out Vector3 ground)) continue;
                    _pixels[py * Width + px] = GroundColor(ground, px, py);
                }
            }
        }

        private Color32 GroundColor(Vector3 ground, int px, int py)
        {
            // Grass is a one-pixel checkerboard of two palette colors, alternating with the parity
            // of px + py.
            Color32 grass = ((px + py) & 1) == 0 ? _palette.Dark : _palette.Background;

            float distance = BallFlight.HorizontalDistance(ground);
            float sprayDegrees = Mathf.Atan2(ground.x, ground.z) * Mathf.Rad2Deg;

            // The circle around home is tested before the fair/foul check so it still shows behind
            // the plate, where z is negative.
            if (distance < HomeDirtRadius) return grass;
            // Fair means in front of the plate and within the foul line angle either side of
            // center. Everything else becomes sky.
            if (!(ground.z > 0f && Mathf.Abs(sprayDegrees) <= _physics.FoulLineAngle))
            {
                return _palette.Background;                            // foul ground is sky
            }

            // Past the fence on fair ground is sky as well.
            float fence = _physics.FenceDistance(sprayDegrees);
            if (distance > fence) return _palette.Background;

            // The last WarningTrackWidth meters before the fence, about 4.6 m, get the grass
            // pattern instead of plain dirt.
            if (distance > fence - WarningTrackWidth) return grass;    // warning track

            // The infield: a circle around the mound, an arc around the infield, and the diamond inside it.
            Vector2 mound = new Vector2(ground.x, ground.z - RubberDistance);
            if (mound.magnitude < MoundRadius) return grass;
            // Second base lies on the z axis at 2 x halfDiagonal. For 27.43 m bases, halfDiagonal
            // is about 19.4 m.
            float halfDiagonal = BaseDistance / Mathf.Sqrt(2f);
            // The diamond is a square rotated 45 degrees, centered halfway to second base, shrunk
            // by 1.2 m so its edges sit inside the base paths.
            bool dirtDiamond = Mathf.Abs(ground.x) + Mathf.Abs(ground.z - halfDiagonal) < halfDiagonal - 1.2f;
            // Inside the infield arc, everything except the diamond's interior shows grass. The
            // diamond interior and all ground beyond the arc fall through to the dark color.
            if (mound.magnitude < InfieldArcRadius && !dirtDiamond) return grass;

            return _palette.Dark;
        }

        private void DrawStars()
        {
            // A sparse seeded star field above the horizon.
            System.Random rng = new System.Random(1977);
            for (int i = 0; i < 90; i++)
            {
                int x = rng.Next(Width);
                int y = rng.Next(Height);
                // The test point is shifted 6 pixels up from the star so stars also stay clear of
                // a thin band just above the horizon.
                float terrainY = y - Height / 2f - 6f;
                // Skip anything that would project onto the grass.
                if (_projection.TryGroundPoint(new Vector2(x - Width / 2f + 0.5f, terrainY), out _)) continue;
                Plot(x, y, rng.Next(4) == 0 ? _palette.Mid : _palette.Dark);
            }
        }

        private void DrawDiamond()
        {
            // With home at the origin and second base on +z, first and third base each sit
            // BaseDistance / sqrt 2 along both axes, about 19.4 m.
            float d = BaseDistance / Mathf.Sqrt(2f);     // base offset along each axis from home plate

            Vector3 home = Vector3.zero;
            Vector3 first = new Vector3(d, 0f, d);
            Vector3 second = new Vector3(0f, 0f, 2f * d);
            Vector3 third = new Vector3(-d, 0f, d);

            // Base paths.
            Line3D(first, second, _palette.Mid);
            Line3D(second, third, _palette.Mid);

            // Foul lines.
            float baseline = _physics.FoulLineAngle * Mathf.Deg2Rad;
            // The foul lines run from home to the wall at each foul pole, using the same
            // FenceDistance the ball flight checks against.
            Line3D(home, GroundAt(-baseline, _physics.FenceDistance(-_physics.FoulLineAngle)), _palette.Bright);
            Line3D(home, GroundAt(baseline, _physics.FenceDistance(_physics.FoulLineAngle)), _palette.Bright);

            // Bases are bright so they read as landmarks.
            Base(first);
            Base(second);
            Base(third);
            // The rubber is raised 0.25 m, so its mark sits slightly above ground level on the
            // mound.
            Base(new Vector3(0f, 0.25f, RubberDistance));
        }

        private void DrawPlateArea()
        {
            // Home plate in perspective, with the batter boxes either side.
            float w = PlateHalfWidth;
            Vector3 tip = new Vector3(0f, 0f, 0f);
            // The plate is a pentagon with its point at the origin, facing the catcher. With a
            // half width of 0.216 m, it runs 0.432 m deep.
            Vector3 a = new Vector3(w, 0f, w);
            Vector3 b = new Vector3(w, 0f, 2f * w);
            Vector3 c = new Vector3(-w, 0f, 2f * w);
            Vector3 e = new Vector3(-w, 0f, w);
            Line3D(tip, a, _palette.Bright);
            Line3D(a, b, _palette.Bright);
            Line3D(b, c, _palette.Bright);
            Line3D(c, e, _palette.Bright);
            Line3D(e, tip, _palette.Bright);

            // Batter boxes, 4 feet wide and 6 feet long, offset 6 inches from the plate.
            for (int sign = -1; sign <= 1; sign += 2)
            {
                // A 0.368 m inner edge leaves about 0.15 m, or 6 inches, from the plate's 0.216 m
                // half width. The box is 1.219 m (4 ft) wide and 1.83 m (6 ft) long.
                float inner = sign * 0.368f;
                float outer = sign * 1.587f;
                Vector3 p0 = new Vector3(inner, 0f, -0.71f);
                Vector3 p1 = new Vector3(inner, 0f, 1.12f);
                Vector3 p2 = new Vector3(outer, 0f, 1.12f);
                Vector3 p3 = new Vector3(outer, 0f, -0.71f);
                Line3D(p0, p1, _palette.Mid);
                Line3D(p1, p2, _palette.Mid);
                Line3D(p2, p3, _palette.Mid);
                Line3D(p3, p0, _palette.Mid);
            }
        }

        private void DrawFence()
        {
            float foulLine = _physics.FoulLineAngle;

            // The outfield wall traced as a line of vertical posts.
            for (float angle = -foulLine; angle <= foulLine; angle += 0.05f)
            {
                Vector3 bottom = GroundAt(angle * Mathf.Deg2Rad, _physics.FenceDistance(angle));
                Vector3 top = bottom + new Vector3(0f, _wallHeight, 0f);
                int x = ToPixelX(_projection.ToScreen(bottom).x);
                int yBottom = ToPixelY(_projection.ToScreen(bottom).y);
                int yTop = ToPixelY(_projection.ToScreen(top).y);

                // This assumes the top of the wall has a larger screen y than its foot. Otherwise
                // only the two cap pixels are drawn.
                for (int y = yBottom; y < yTop; y++) Plot(x, y, _palette.Mid);
                Plot(x, yTop, _palette.Bright);
                Plot(x, yTop + 1, _palette.Bright);
            }

            // Foul poles at the corners of the wall.
            for (int sign = -1; sign <= 1; sign += 2)
            {
                float angle = sign * foulLine;
                Vector3 bottom = GroundAt(angle * Mathf.Deg2Rad, _physics.FenceDistance(angle));
                // The poles rise FoulPoleHeight meters above the top of the wall.
                Line3D(bottom, bottom + new Vector3(0f, _wallHeight + FoulPoleHeight, 0f), _palette.Bright);
            }

            // Distance numbers along the wall.
            for (int i = 0; i < MarkerPositions.Length; i++)
            {
                DistanceMarker(MarkerPositions[i] * foulLine);
            }
        }

        private void DistanceMarker(float angle)
        {
            // Markers sit just inside the foul poles so they never project past the foul line.
            float markerAngle = _physics.FoulLineAngle - PoleMarkerInset;
            float sprayAngle = Mathf.Clamp(angle, -markerAngle, markerAngle);
            // The label is read at the unclamped angle, so it matches the pole distance while the
            // digits are placed at the inset angle.
            float distance = _physics.FenceDistance(angle);
            Vector3 foot = GroundAt(sprayAngle * Mathf.Deg2Rad, _physics.FenceDistance(sprayAngle));
            Vector2 footScreen = _projection.ToScreen(foot);
            Vector2 crownScreen = _projection.ToScreen(foot + new Vector3(0f, _wallHeight, 0f));

            int digitHeight = 5 * MarkerScale;
            // Digits are vertically centered between the wall's foot and its top on screen.
            int middle = ToPixelY((footScreen.y + crownScreen.y) * 0.5f);
            int feet = Mathf.RoundToInt(Units.MetersToFeet(distance));
            // The number is stamped in the sky color so it stands out against the wall's Mid
            // color.
            StampNumber(feet, ToPixelX(footScreen.x), middle - digitHeight / 2, MarkerScale, _palette.Background);
        }

        private void DrawStrikeZone(float contactPlaneZ)
        {
            // Dotted rectangle at the contact plane.
            Vector3 lowerLeft = new Vector3(-0.25f, 0.48f, contactPlaneZ);
            Vector3 upperLeft = new Vector3(-0.25f, 1.07f, contactPlaneZ);
            Vector3 upperRight = new Vector3(0.25f, 1.07f, contactPlaneZ);
            Vector3 lowerRight = new Vector3(0.25f, 0.48f, contactPlaneZ);

            Line3D(lowerLeft, upperLeft, _palette.Mid, dotted: true);
            Line3D(upperLeft, upperRight, _palette.Mid, dotted: true);
            Line3D(upperRight, lowerRight, _palette.Mid, dotted: true);
            Line3D(lowerRight, lowerLeft, _palette.Mid, dotted: true);
        }

        private void DrawPowerZone(float contactPlaneZ, SwingSettings swing)
        {
            // The sweet spot zone: a small bright box around the best contact point.
            float left = swing.SweetSpotX - 0.08f;
            float right = swing.SweetSpotX + 0.08f;
            float low = swing.PowerZoneHeight - 0.08f;
            float high = swing.PowerZoneHeight + 0.08f;
            // The sign arguments point each corner's arms inward, toward the box center.
            DrawPowerCorner(new Vector3(left, low, contactPlaneZ), 1, 1);
            DrawPowerCorner(new Vector3(left, high, contactPlaneZ), 1, -1);
            DrawPowerCorner(new Vector3(right, low, contactPlaneZ), -1, 1);
            DrawPowerCorner(new Vector3(right, high, contactPlaneZ), -1, -1);
        }

        private void DrawPowerCorner(Vector3 corner, int horizontal, int vertical)
        {
            float arm = 0.035f;
            Line3D(corner, corner + new Vector3(arm * horizontal, 0f, 0f), _palette.Bright);
            Line3D(corner, corner + new Vector3(0f, arm * vertical, 0f), _palette.Bright);
        }

        // Marks a base with a short bright dash.
        private void Base(Vector3 position)
        {
            Vector2 c = _projection.ToScreen(position);
            int x = ToPixelX(c.x);
            int y = ToPixelY(c.y);
            Plot(x, y, _palette.Bright);
            Plot(x + 1, y, _palette.Bright);
        }

        // Stamps a number of up to three digits in the 3 x 5 pixel font, centered on centerX.
        private void StampNumber(int number, int centerX, int bottomY, int scale, Color32 color)
        {
            // Only values from 0 to 999 are handled. Larger numbers show just their last three
            // digits.
            int digits = number >= 100 ? 3 : number >= 10 ? 2 : 1;
            // Each glyph is 3 pixels wide plus a 1 pixel gap, with no gap after the last. Three
            // digits at scale 2 take 22 pixels.
            int totalWidth = (digits * 4 - 1) * scale;
            int x = centerX - totalWidth / 2;
            int divisor = digits == 3 ? 100 : digits == 2 ? 10 : 1;

            for (int d = 0; d < digits; d++)
            {
                // Patterns are read as 15 characters, 5 rows of 3, where 'X' marks a lit cell.
                string pattern = PixelFont.Pattern((char)('0' + number / divisor % 10));
                for (int row = 0; row < 5; row++)
                {
                    for (int col = 0; col < 3; col++)
                    {
                        if (pattern[row * 3 + col] != 'X') continue;
                        for (int sy = 0; sy < scale; sy++)
                        {
                            for (int sx = 0; sx < scale; sx++)
                            {
                                // Row 0 is the glyph's top row, so it is flipped to the highest y:
                                // screen y grows upward from bottomY.
                                Plot(x + col * scale + sx, bottomY + (4 - row) * scale + sy, color);
                            }
                        }
                    }
                }

                x += 4 * scale;
                divisor /= 10;
            }
        }

        // ---- Low-level helpers ---------------------------------------------------

        // Projects a world line and rasterizes it. Projection already preserves perspective so the
        // line is drawn in screen space, which keeps straight world lines straight on screen.
        private void Line3D(Vector3 from, Vector3 to, Color32 color, bool dotted = false)
        {
            Vector2 a = _projection.ToScreen(from);
            Vector2 b = _projection.ToScreen(to);
            Line(ToPixelX(a.x), ToPixelY(a.y), ToPixelX(b.x), ToPixelY(b.y), color, dotted);
        }

        // Bresenham with an optional dotted pattern, drawn directly into the pixel buffer.
        private void Line(int x0, int y0, int x1, int y1, Color32 color, bool dotted)
        {
            int dx = Mathf.Abs(x1 - x0);
            // dy is kept negative so one error term handles every octant of the line.
            int dy = -Mathf.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1;
            int sy = y0 < y1 ? 1 : -1;
            int error = dx + dy;
            int step = 0;

            while (true)
            {
                // A dotted line plots every other step, starting with the first pixel.
                if (!dotted || (step & 1) == 0) Plot(x0, y0, color);
                step++;
                if (x0 == x1 && y0 == y1) break;
                int doubled = 2 * error;
                if (doubled >= dy) { error += dy; x0 += sx; }
                if (doubled <= dx) { error += dx; y0 += sy; }
            }
        }

        private void Plot(int x, int y, Color32 color)
        {
            // Out-of-range pixels are silently clipped, so callers may draw lines partly
            // off-screen.
            if (x < 0 || x >= Width || y < 0 || y >= Height) return;
            _pixels[y * Width + x] = color;
        }

        // Point on the horizontal ground plane for a spray angle (0 = straight-away center field).
        private static Vector3 GroundAt(float sprayRadians, float distance)
        {
            // A spray angle of 0 points down +z. Positive angles lean toward +x.
            return new Vector3(Mathf.Sin(sprayRadians) * distance, 0f, Mathf.Cos(sprayRadians) * distance);
        }

        // Screen space is centered on the plate, so pixel coordinates are shifted back by half.
        private static int ToPixelX(float screenX) => Mathf.FloorToInt(screenX + Width / 2f);
        private static int ToPixelY(float screenY) => Mathf.FloorToInt(screenY + Height / 2f);
    }
}
