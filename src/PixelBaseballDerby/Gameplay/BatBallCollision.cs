using PixelBaseballDerby.Input;
using UnityEngine;

namespace PixelBaseballDerby.Gameplay
{
    public static class BatBallCollision
    {
        /// <summary>
        /// Share of the tangential slip that friction removes, scaled by the grip efficiency.
        /// </summary>
        private const float RollingGripFraction = 0.2857143f;

        public static ContactResult Resolve(
            SwingCommand swing, float timingError, Vector3 ballPosition, Vector3 pitchVelocity,
            PhysicsSettings physics, SwingSettings settings)
        {
            float timingMs = timingError * 1000f;
            float batSpeed = swing.BatSpeed;

            // The bat's pivot angle at contact, from the timing error.
            float gamma = batSpeed / settings.PivotRadius * timingError / settings.TimingForgiveness;
            if (Mathf.Abs(gamma) > settings.MaxContactAngle)
                return ContactResult.Missed(timingError > 0f ? MissReason.TooEarly : MissReason.TooLate, timingMs);

            float gripDistance = ballPosition.x - settings.SweetSpotX;
            // Only the tip side is checked; a ball past the sweet spot beyond TipMargin misses.
            if (gripDistance > settings.TipMargin)
                return ContactResult.Missed(MissReason.OffEndOfBat, timingMs);

            float collisionEfficiency = physics.CollisionEfficiency(gripDistance);

            // Vertical undercut from where the pitch crosses the plate versus the
            // assumed power zone.
            float reach = physics.BallRadius + physics.BarrelRadius;
            float undercut = settings.IdealUndercut + (ballPosition.y - settings.PowerZoneHeight) * settings.UndercutPerHeight;
            // The undercut must stay inside the combined radii, or Asin below gets an argument
            // outside -1..1.
            if (undercut >= reach) return ContactResult.Missed(MissReason.SwungUnder, timingMs);
            if (undercut <= -reach) return ContactResult.Missed(MissReason.SwungOver, timingMs);

            // Timing error in ms also tilts the attack angle; converted to radians.
            float attack = (settings.BaseAttackAngle + swing.AttackAngleOffset + timingMs * settings.AttackAnglePerMsEarly) * Mathf.Deg2Rad;

            // The contact normal is tilted from the swing direction by the undercut.
            float horizontalRate = new Vector2(pitchVelocity.x, pitchVelocity.z).magnitude * Mathf.Cos(gamma);
            Vector2 ballInitial = new Vector2(-horizontalRate, pitchVelocity.y);
            Vector2 batVelocity = new Vector2(Mathf.Cos(attack), Mathf.Sin(attack)) * batSpeed;

            float normalAngle = attack + Mathf.Asin(undercut / reach);
            Vector2 normal = new Vector2(Mathf.Cos(normalAngle), Mathf.Sin(normalAngle));
            Vector2 tangent = new Vector2(-normal.y, normal.x);
            Vector2 relative = ballInitial - batVelocity;

            // Restitution reverses the normal approach; friction removes part of
            // the tangential slip.
            float approach = Vector2.Dot(relative, normal);
            float gripped = Vector2.Dot(relative, tangent);
            float friction = gripped * RollingGripFraction * physics.GripEfficiency;
            // Normal part of the relative velocity is reversed and scaled by efficiency; the
            // tangential part keeps its slip minus friction.
            Vector2 leaves = batVelocity + normal * (-collisionEfficiency * approach) + tangent * (gripped - friction);

            // Friction on the ball's surface produces backspin.
            float backspin = 2.5f * friction / physics.BallRadius;

            // Spray bends the launch out of the swing plane about the vertical.
            float sprayAngle = -gamma;
            Vector3 exitVelocity = new Vector3(
                leaves.x * Mathf.Sin(sprayAngle),
                leaves.y,
                leaves.x * Mathf.Cos(sprayAngle));

            float launchAngle = Mathf.Atan2(leaves.y, leaves.x) * Mathf.Rad2Deg;
            return ContactResult.Hit(exitVelocity, launchAngle, sprayAngle * Mathf.Rad2Deg, backspin,
                BallFlight.BackspinAxis(exitVelocity), collisionEfficiency, timingMs);
        }
    }
}
