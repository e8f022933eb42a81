using UnityEngine;

namespace PixelBaseballDerby.Gameplay
{
    /// <summary>
    /// Fixed-capacity, sampled-position path of a ball in flight, sampled at a
    /// fixed interval and interpolated by time so the rendered flight is
    /// independent of the sampling step.
    /// </summary>
    public sealed class Trajectory
    {
        private readonly Vector3[] _points;

        /// <summary>
        /// The capacity is fixed once here; Add never grows the array.
        /// </summary>
        public Trajectory(int capacity)
        {
            _points = new Vector3[capacity];
        }

        public int Count { get; private set; }
        public float Interval { get; private set; }

        public float Duration => Count > 1 ? (Count - 1) * Interval : 0f;

        public Vector3 EndPoint => Count > 0 ? _points[Count - 1] : Vector3.zero;

        /// <summary>
        /// This must run before each new flight, because Evaluate divides by Interval, and an
        /// Interval of 0 makes the lookup meaningless.
        /// </summary>
        public void Clear(float interval)
        {
            Count = 0;
            Interval = interval;
        }

        public void Add(Vector3 point)
        {
            // Points added past capacity are silently dropped, so the flight ends at the last
            // point that fit.
            if (Count < _points.Length)
            {
                _points[Count++] = point;
            }
        }

        public Vector3 Evaluate(float time)
        {
            if (Count == 0)
            {
                return Vector3.zero;
            }

            if (Count == 1 || time <= 0f)
            {
                return _points[0];
            }

            // As an example, with an interval of 0.02 s, a time of 0.05 s gives segment 2.5 and
            // lerps halfway between points 2 and 3.
            float segment = time / Interval;
            int index = (int)segment;
            // Times at or past the final sample hold on the end point instead of extrapolating.
            if (index >= Count - 1)
            {
                return _points[Count - 1];
            }

            return Vector3.LerpUnclamped(_points[index], _points[index + 1], segment - index);
        }
    }
}
