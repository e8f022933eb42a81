// Plain stand-in for the Unity engine (physics part): rigidbodies. Written from the project's callers
// (CharacterMotor's push, Interactor's throw, the carried props), not Unity's code.
using System;

namespace UnityEngine
{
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

        // Ground friction (a deceleration of this times gravity) so a pushed or thrown prop comes to rest.
        const float Friction = 0.6f;

        public float mass { get => massValue; set => massValue = Math.Max(value, 1e-7f); }

        /// <summary>Not moved by the simulation; becoming kinematic stops the body.</summary>
        public bool isKinematic
        {
            get => kinematic;
            set
            {
                if (value && !kinematic) { linearVelocity = Vector3.zero; pendingAcceleration = Vector3.zero; }
                kinematic = value;
            }
        }

        public Vector3 linearVelocity { get; set; }

        /// <summary>The older name of linearVelocity.</summary>
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }

        /// <summary>Velocity changes apply at once; forces and accelerations over the next step.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (kinematic) return;
            switch (mode)
            {
                case ForceMode.VelocityChange: linearVelocity += force; break;
                case ForceMode.Impulse: linearVelocity += force / massValue; break;
                case ForceMode.Acceleration: pendingAcceleration += force; break;
                default: pendingAcceleration += force / massValue; break;
            }
        }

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
            if (kinematic) return;

            var v = linearVelocity + pendingAcceleration * dt;
            pendingAcceleration = Vector3.zero;
            v += Physics.gravity * dt;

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
                var obstacles = Physics.Obstacles(region, c => !Owns(c));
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
                if (v.sqrMagnitude < 0.0025f) v = Vector3.zero;
            }

            transform.position = pos;
            linearVelocity = v;
        }
    }
}
