/*
 * Integrates ball flight with a fixed-step semi-implicit Euler scheme under gravity, quadratic
 * drag and a Magnus lift from spin, for both the pitch and the batted ball. Acceleration combines
 * the three forces using BackspinAxis and LiftCoefficient. SimulatePitch and SimulateHit step that
 * acceleration and decay the spin exponentially. Each clears a caller-owned Trajectory and then
 * records a point every stride steps. The pitch run reports an interpolated crossing of the
 * contact plane. The hit run interpolates the ground landing and the fence crossing, then returns
 * a summary of the flight.
 */
using UnityEngine;

namespace PixelBaseballDerby.Gameplay
{
    public static class BallFlight
    {
        public static Vector3 BackspinAxis(Vector3 velocity)
        {
            Vector3 axis = Vector3.Cross(velocity, Vector3.up);
            // Velocity crossed with up is horizontal and perpendicular to travel, so a pitch
            // moving along -z gives (1,0,0). A vertical or zero velocity makes the cross product
            // nearly zero, so Vector3.right is returned instead of normalizing it.
            return axis.sqrMagnitude > 0.000001f ? axis.normalized : Vector3.right;
        }

        public static float LiftCoefficient(float spinFactor)
        {
            // The coefficient is piecewise linear in spin factor and continuous at 0.1, where both
            // branches give 0.15. A factor of 0.2 gives 0.09 + 0.12 = 0.21.
            return spinFactor < 0.1f
                ? 1.5f * spinFactor
                : 0.09f + 0.6f * spinFactor;
        }

        public static Vector3 Acceleration(Vector3 velocity, Vector3 spinAxis, float spinRate, PhysicsSettings physics)
        {
            Vector3 gravity = new Vector3(0f, -physics.Gravity, 0f);
            float speed = velocity.magnitude;
            // A near-zero speed returns gravity alone, which also keeps the later divisions by
            // speed finite.
            if (speed < 0.01f) return gravity;

            // Dynamic pressure in N/kg: drag and the Magnus lift both build from
            // Cd * A * v^2 over the ball's mass in kilograms.
            float pressure = 0.5f * physics.AirDensity * physics.BallArea / physics.BallMass;
            // The magnitude is pressure * Cd * v^2, pointing against the velocity.
            Vector3 drag = -pressure * physics.DragCoefficient * speed * velocity;

            // The spin factor is surface speed over ball speed. Its absolute value feeds the lift
            // coefficient, while the sign of spinRate only flips the Magnus direction below.
            float spinFactor = physics.BallRadius * Mathf.Abs(spinRate) / speed;
            Vector3 magnusDirection = Vector3.Cross(spinAxis, velocity) / speed;
            if (spinRate < 0f) magnusDirection = -magnusDirection;
            Vector3 magnus = pressure * LiftCoefficient(spinFactor) * speed * speed * magnusDirection;

            return gravity + drag + magnus;
        }

        public static PitchCrossing SimulatePitch(
            Vector3 start, Vector3 velocity, float backspin,
            float contactPlaneZ, float endPlaneZ,
            PhysicsSettings physics, Trajectory path)
        {
            float step = physics.SimulationStep;
            // Every stride-th step is recorded. An interval of 0.02 with a 0.005 step gives stride
            // 4, and the path is cleared with the matching sample spacing.
            int stride = Mathf.Max(1, Mathf.RoundToInt(physics.RecordInterval / step));
            // This is the per-step multiplier for exponential spin decay, so spin falls to about
            // 37% after SpinDecaySeconds whatever the step size.
            float decay = Mathf.Exp(-step / physics.SpinDecaySeconds);
            Vector3 axis = BackspinAxis(velocity);
            path.Clear(stride * step);
            path.Add(start);

            Vector3 position = start;
            float spin = backspin;
            float elapsed = 0f;
            int frame = 0;
            PitchCrossing crossing = new PitchCrossing(false, 0f, start, velocity);

            // The loop runs until the ball passes the end plane, reaches the ground or has flown
            // for three seconds.
            while (position.z > endPlaneZ && position.y > 0f && elapsed < 3f)
            {
                Vector3 previousPosition = position;
                Vector3 previousVelocity = velocity;
                // Velocity is updated first and the new value moves the position.
                velocity += Acceleration(velocity, axis, spin, physics) * step;
                position += velocity * step;
                spin *= decay;
                elapsed += step;
                frame++;

                // Only the first crossing of the contact plane in decreasing z is kept. If it
                // never happens, the returned crossing keeps Crossed false with the start position
                // and launch velocity.
                if (!crossing.Crossed && previousPosition.z > contactPlaneZ && position.z <= contactPlaneZ)
                {
                    // Interpolate between the last two steps so timing does not
                    // snap to the nearest simulated position.
                    float t = (previousPosition.z - contactPlaneZ) / (previousPosition.z - position.z);
                    // For example, z going from 0.6 to 0.4 across a plane at 0.5 gives t = 0.5, so
                    // the crossing time is half a step before elapsed.
                    crossing = new PitchCrossing(
                        true,
                        elapsed - step + t * step,
                        Vector3.Lerp(previousPosition, position, t),
                        Vector3.Lerp(previousVelocity, velocity, t));
                }

                if (frame % stride == 0) path.Add(position);
            }

            // The final position is appended unless the last step was already recorded.
            if (frame % stride != 0) path.Add(position);
            return crossing;
        }

        public static HitFlight SimulateHit(
            Vector3 start, Vector3 velocity, Vector3 spinAxis, float spinRate, float sprayAngle,
            PhysicsSettings physics, Trajectory path)
        {
            float step = physics.SimulationStep;
            int stride = Mathf.Max(1, Mathf.RoundToInt(physics.RecordInterval / step));
            float decay = Mathf.Exp(-step / physics.SpinDecaySeconds);

            // Fair or foul is fixed by the spray angle before flight. Foul balls skip the fence
            // test and fly until landing or the time limit.
            bool fair = Mathf.Abs(sprayAngle) <= physics.FoulLineAngle;
            float fence = physics.FenceDistance(sprayAngle);
            float fenceHeight = physics.FenceHeight;

            path.Clear(stride * step);
            path.Add(start);

            Vector3 position = start;
            float spin = spinRate;
            float elapsed = 0f;
            float peakHeight = start.y;
            int frame = 0;
            bool crossedFence = false;
            bool clearedFence = false;
            bool hitFence = false;

            while (elapsed < physics.MaxFlightTime)
            {
                Vector3 previousPosition = position;
                velocity += Acceleration(velocity, spinAxis, spin, physics) * step;
                position += velocity * step;
                spin *= decay;
                elapsed += step;
                frame++;
                peakHeight = Mathf.Max(peakHeight, position.y);

                if (position.y <= 0f)
                {
                    // Landing is interpolated on height between the last two positions, and y is
                    // forced to exactly zero. Elapsed still counts the whole final step.
                    float t = previousPosition.y / (previousPosition.y - position.y);
                    position = Vector3.Lerp(previousPosition, position, t);
                    position.y = 0f;
                    break;
                }

                // The fence test runs once, on the first step whose horizontal distance from the
                // origin reaches the fence distance for this spray angle.
                if (fair && !crossedFence && HorizontalDistance(position) >= fence)
                {
                    crossedFence = true;
                    float previousDistance = HorizontalDistance(previousPosition);
                    // This is the fraction of the step at which the distance equals the fence. The
                    // denominator is floored at 0.0001 so it is never zero.
                    float t = (fence - previousDistance) / Mathf.Max(0.0001f, HorizontalDistance(position) - previousDistance);
                    Vector3 atWall = Vector3.Lerp(previousPosition, position, t);
                    clearedFence = atWall.y > fenceHeight;
                    // A ball above the fence height continues to its landing. Otherwise it stops
                    // at the wall point and is reported as hitting the fence.
                    if (!clearedFence)
                    {
                        hitFence = true;
                        position = atWall;
                        break;
                    }
                }

                if (frame % stride == 0) path.Add(position);
            }

            path.Add(position);
            bool homeRun = fair && clearedFence;
            // Distance is measured at the landing, wall or time-limit position, and peakHeight
            // starts from the launch height.
            return new HitFlight(fair, homeRun, hitFence, HorizontalDistance(position), peakHeight, elapsed);
        }

        public static float HorizontalDistance(Vector3 position) => Mathf.Sqrt(position.x * position.x + position.z * position.z);
    }
}
