// Plain stand-in for the Unity engine (physics part): rigidbodies. Written from the project's callers
// (CharacterMotor's push, Interactor's throw, the carried props), not Unity's code.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezePosition = 14,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezeRotation = 112,
        FreezeAll = 126,
    }

    /// <summary>
    /// A body the physics step moves: gravity, forces, and coming to rest on what is under it. Its
    /// colliders count as one box (their world bounds) when it bumps into things. A kinematic body is
    /// moved only by code.
    /// </summary>
    public class Rigidbody : Component
    {
        float massValue = 1f;
        bool kinematic;
        Vector3 pendingAcceleration;
        Vector3? pendingPosition;
        Quaternion? pendingRotation;
        bool resting;

        // Ground friction (a deceleration of this times gravity) so a pushed or thrown prop comes to rest.
        const float Friction = 0.6f;

        public float mass { get => massValue; set => massValue = Math.Max(value, 1e-7f); }
        public float linearDamping { get; set; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDamping { get; set; } = 0.05f;
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public float maxAngularVelocity { get; set; } = 7f;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }

        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
        }

        /// <summary>Not moved by the simulation; becoming kinematic stops the body.</summary>
        public bool isKinematic
        {
            get => kinematic;
            set
            {
                if (value && !kinematic) { linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; pendingAcceleration = Vector3.zero; }
                kinematic = value;
                resting = false;
            }
        }

        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set { linearVelocity = value; resting = false; } }

        /// <summary>Radians per second about each world axis.</summary>
        public Vector3 angularVelocity { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>The middle of the body's colliders (the object's position when it has none).</summary>
        public Vector3 worldCenterOfMass => OwnBounds(out var b) ? b.center : transform.position;

        /// <summary>Moved there at the next physics step, as the engine does.</summary>
        public void MovePosition(Vector3 position) => pendingPosition = position;

        public void MoveRotation(Quaternion rotation) => pendingRotation = rotation;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (kinematic) return;
            resting = false;
            switch (mode)
            {
                case ForceMode.VelocityChange: linearVelocity += force; break;
                case ForceMode.Impulse: linearVelocity += force / massValue; break;
                case ForceMode.Acceleration: pendingAcceleration += force; break;
                default: pendingAcceleration += force / massValue; break;
            }
        }

        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (kinematic) return;
            // No inertia tensor is kept: torque acts as on a unit body.
            var dt = mode == ForceMode.Force || mode == ForceMode.Acceleration ? Time.fixedDeltaTime : 1f;
            angularVelocity += mode == ForceMode.Force || mode == ForceMode.Impulse ? torque / massValue * dt : torque * dt;
        }

        public bool IsSleeping() => resting;
        public void Sleep() { linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; resting = true; }
        public void WakeUp() => resting = false;

        internal override void OnAdded()
        {
            base.OnAdded();
            Physics.Register(this);
        }

        internal override void DestroyComponent(bool wasActive)
        {
            Physics.Unregister(this);
            base.DestroyComponent(wasActive);
        }

        bool Owns(Collider c) => c.attachedRigidbody == this;

        /// <summary>The world box around the body's own solid colliders.</summary>
        bool OwnBounds(out Bounds box)
        {
            box = default;
            var any = false;
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (!c.Live || c.isTrigger || !Owns(c)) continue;
                var b = c.bounds;
                if (!any) { box = b; any = true; }
                else box.Encapsulate(b);
            }
            return any;
        }

        /// <summary>One step: forces and gravity, then the move in small parts, each pushed out of what it meets.</summary>
        internal void Simulate(float dt)
        {
            if (pendingPosition.HasValue) { transform.position = pendingPosition.Value; pendingPosition = null; }
            if (pendingRotation.HasValue) { transform.rotation = pendingRotation.Value; pendingRotation = null; }
            if (kinematic) return;

            var v = linearVelocity + pendingAcceleration * dt;
            pendingAcceleration = Vector3.zero;
            if (useGravity) v += Physics.gravity * dt;
            if (linearDamping > 0f) v *= 1f / (1f + linearDamping * dt);
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;

            var pos = transform.position;
            var grounded = false;
            if (!OwnBounds(out var box))
            {
                // No collider: nothing to meet, so it just flies (and falls).
                pos += v * dt;
            }
            else
            {
                var offset = box.center - pos;
                var half = box.extents;
                var travel = v * dt;
                var region = box;
                var moved = box;
                moved.center += travel;
                region.Encapsulate(moved);
                region.Expand(0.2f);
                var own = GetComponentsInChildren<Collider>().Where(Owns).ToList();
                var obstacles = Physics.Obstacles(region, c => !Owns(c) && !own.Any(o => Physics.GetIgnoreCollision(o, c)));
                var smallest = Math.Max(Math.Min(half.x, Math.Min(half.y, half.z)), 0.01f);
                var steps = Mathf.Clamp(Mathf.CeilToInt(travel.magnitude / smallest), 1, 100);
                for (var i = 0; i < steps; i++)
                {
                    pos += v * (dt / steps);
                    for (var iteration = 0; iteration < 3; iteration++)
                    {
                        var pushed = false;
                        foreach (var (_, shape) in obstacles)
                        {
                            if (!shape.BoxPenetration(pos + offset, half, out var normal, out var depth)) continue;
                            pos += normal * depth;
                            pushed = true;
                            // The part of the velocity into the surface is lost: no bounce.
                            var into = Vector3.Dot(v, normal);
                            if (into < 0f) v -= normal * into;
                            if (normal.y > 0.7f) grounded = true;
                        }
                        if (!pushed) break;
                    }
                }
            }

            if (grounded)
            {
                var flat = new Vector3(v.x, 0f, v.z);
                var speed = flat.magnitude;
                var slowed = Math.Max(0f, speed - Friction * Physics.gravity.magnitude * dt);
                flat = speed > 1e-6f ? flat * (slowed / speed) : Vector3.zero;
                v = new Vector3(flat.x, v.y, flat.z);
                angularVelocity *= 0.8f;
                if (v.sqrMagnitude < 0.0025f) { v = Vector3.zero; angularVelocity = Vector3.zero; }
            }

            transform.position = pos;
            linearVelocity = v;
            resting = grounded && v == Vector3.zero;

            var w = angularVelocity;
            if (angularDamping > 0f) w *= 1f / (1f + angularDamping * dt);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            angularVelocity = w;
            if (!freezeRotation && w.sqrMagnitude > 1e-8f)
                transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * transform.rotation;
        }
    }
}
