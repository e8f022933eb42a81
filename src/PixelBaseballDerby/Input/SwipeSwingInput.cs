/*
 * Turns keyboard, pointer and timed requests into one-shot swing and tap events that gameplay
 * polls with the TryConsume methods, each of which clears its flag. Update does nothing until
 * Initialize supplies settings. After that it fires any due scheduled swing and, when ReadDevices
 * is on, reads the space key and the pointer. A swipe raises the swing-start flag when it first
 * travels TriggerDistance horizontally. It raises the swing itself only when its power window ends
 * or the touch is released, so callers can see the start before the full command.
 */
using PixelBaseballDerby.Gameplay;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PixelBaseballDerby.Input
{
    public sealed class SwipeSwingInput : MonoBehaviour
    {
        private SwingSettings _settings;

        private bool _isTracking;
        private bool _swungThisTouch;
        private Vector2 _touchStart;
        private Vector2 _previousPosition;
        private float _previousTime;

        /// <summary>
        /// Measuring lasts from the swipe trigger until release or PowerMeasureTime, tracking the
        /// peak swipe speed.
        /// </summary>
        private bool _isMeasuring;
        private float _launchTime;
        private float _peakSpeed;
        private float _measureEndTime;

        private bool _hasSwingStart;
        private bool _hasSwing;
        private SwingCommand _swing;
        private bool _hasTap;

        private bool _hasScheduledSwing;
        private float _scheduledAt;
        private float _scheduledAttack;
        private float _scheduledPower;

        public void SubmitTap() => _hasTap = true;

        /// <summary>
        /// The request is rejected while swinging is off or any swing is measuring, pending or
        /// already scheduled. The return value says whether it was accepted.
        /// </summary>
        public bool ScheduleSwing(float at, float attackOffset, float power)
        {
            if (!SwingEnabled || _isMeasuring || _hasSwingStart || _hasSwing || _hasScheduledSwing)
                return false;
            _hasScheduledSwing = true;
            _scheduledAt = at;
            _scheduledAttack = attackOffset;
            _scheduledPower = Mathf.Clamp01(power);
            return true;
        }

        private void UpdateScheduledSwing()
        {
            if (!_hasScheduledSwing) return;
            if (!SwingEnabled)
            {
                _hasScheduledSwing = false;
                return;
            }
            // The swing fires on the first frame at or after the scheduled time, but the command
            // carries the scheduled time itself as its launch time.
            if (Time.time < _scheduledAt) return;
            _hasScheduledSwing = false;
            // Power 0 maps to MinBatSpeed and power 1 to MaxBatSpeed.
            float batSpeed = Mathf.Lerp(_settings.MinBatSpeed, _settings.MaxBatSpeed, _scheduledPower);
            _swing = new SwingCommand(_scheduledAt, batSpeed, _scheduledAttack, _scheduledPower);
            _hasSwingStart = true;
            _hasSwing = true;
        }

        /// <summary>
        /// Turning this off stops keyboard and pointer reading, but scheduled swings still fire.
        /// </summary>
        public bool ReadDevices { get; set; } = true;

        public bool SwingEnabled { get; set; }

        public void Initialize(SwingSettings settings) => _settings = settings;

        public bool TryConsumeSwingStart()
        {
            bool value = _hasSwingStart;
            _hasSwingStart = false;
            return value;
        }

        public bool TryConsumeSwing(out SwingCommand swing)
        {
            // The out value is the last stored command even when nothing new is pending, so only
            // the return value says whether it is fresh.
            swing = _swing;
            bool value = _hasSwing;
            _hasSwing = false;
            return value;
        }

        public bool TryConsumeTap()
        {
            bool value = _hasTap;
            _hasTap = false;
            return value;
        }

        /// <summary>
        /// Pointer tracking and the per-touch swing flag are left as they are, so a touch already
        /// in progress keeps being followed.
        /// </summary>
        public void ClearPending()
        {
            _hasScheduledSwing = false;
            _isMeasuring = false;
            _hasSwingStart = false;
            _hasSwing = false;
            _hasTap = false;
        }

        private void Update()
        {
            if (_settings == null) return;
            UpdateScheduledSwing();
            if (!ReadDevices) return;
            UpdateKeyboard();
            UpdatePointer();
        }

        private void UpdateKeyboard()
        {
            Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null || !keyboard.spaceKey.wasPressedThisFrame) return;
            // With swinging off, the space key counts as a tap.
            if (!SwingEnabled)
            {
                _hasTap = true;
                return;
            }
            if (_isMeasuring || _hasSwingStart || _hasSwing) return;

            // Holding both up and down cancels to zero. Power is fixed at KeySwingPower, and the
            // launch time is moved back by KeyInputLatency.
            float attack = 0f;
            if (keyboard.upArrowKey.isPressed || keyboard.wKey.isPressed) attack += _settings.KeyAttackAdjust;
            if (keyboard.downArrowKey.isPressed || keyboard.sKey.isPressed) attack -= _settings.KeyAttackAdjust;
            float normalized = _settings.KeySwingPower;
            float batSpeed = Mathf.Lerp(_settings.MinBatSpeed, _settings.MaxBatSpeed, normalized);
            float launchTime = Time.time - _settings.KeyInputLatency;
            _swing = new SwingCommand(launchTime, batSpeed, attack, normalized);
            _hasSwingStart = true;
            _hasSwing = true;
        }

        private void UpdatePointer()
        {
            Pointer pointer = UnityEngine.InputSystem.Pointer.current;
            if (pointer == null) return;

            bool down = pointer.press.isPressed;
            Vector2 position = pointer.position.ReadValue();
            float now = Time.time;

            // The first pressed frame only records the start point. Speed and triggering begin on
            // the next frame.
            if (down && !_isTracking)
            {
                BeginTouch(position, now);
                return;
            }
            if (!_isTracking) return;

            float scale = ScreenScale();
            float dt = Mathf.Max(now - _previousTime, 0.001f);
            // Speed is in screen heights per second. For example, 54 pixels in 1/60 s on a
            // 1080-pixel screen is 0.05 / 0.0167 ≈ 3. The time step is floored at 1 ms.
            float frameSpeed = (position - _previousPosition).magnitude / scale / dt;

            if (_isMeasuring) _peakSpeed = Mathf.Max(_peakSpeed, frameSpeed);
            else if (SwingEnabled && !_swungThisTouch) TryStartSwing(position, now, frameSpeed);

            // Release or the end of the measuring window finishes the swing, with this frame's
            // speed already folded into the peak.
            if (_isMeasuring && (!down || now >= _measureEndTime)) FinishSwing(position);

            _previousPosition = position;
            _previousTime = now;

            if (!down)
            {
                _isTracking = false;
                float distance = (position - _touchStart).magnitude / scale;
                // A touch counts as a tap only if it never triggered a swing and ended within
                // TapMaxDistance of its start, measured in screen heights.
                if (!_swungThisTouch && distance <= _settings.TapMaxDistance) _hasTap = true;
            }
        }

        private void BeginTouch(Vector2 position, float now)
        {
            _isTracking = true;
            _swungThisTouch = false;
            _touchStart = position;
            _previousPosition = position;
            _previousTime = now;
        }

        private void TryStartSwing(Vector2 position, float now, float frameSpeed)
        {
            float scale = ScreenScale();
            float trigger = _settings.TriggerDistance;
            // Only horizontal travel from the touch start counts toward the trigger.
            float distance = Mathf.Abs(position.x - _touchStart.x) / scale;
            if (distance < trigger) return;

            float previousDistance = Mathf.Abs(_previousPosition.x - _touchStart.x) / scale;
            // This interpolates where the threshold was crossed within the frame. With previous
            // 0.06, current 0.14 and trigger 0.1, t = 0.5, so the launch time sits midway between
            // the two frames before latency is subtracted. If travel did not grow, the current
            // frame's time is used.
            float crossingT = distance > previousDistance
                ? Mathf.Clamp01((trigger - previousDistance) / (distance - previousDistance))
                : 1f;
            _launchTime = Mathf.Lerp(_previousTime, now, crossingT) - _settings.InputLatency;
            _peakSpeed = frameSpeed;
            _measureEndTime = now + _settings.PowerMeasureTime;
            _isMeasuring = true;
            _swungThisTouch = true;
            // Only the start flag is raised here; the full command follows from FinishSwing.
            _hasSwingStart = true;
        }

        private void FinishSwing(Vector2 position)
        {
            _isMeasuring = false;

            // InverseLerp clamps, so speeds outside the swipe range give power 0 or 1.
            float normalized = Mathf.InverseLerp(_settings.MinSwipeSpeed, _settings.MaxSwipeSpeed, _peakSpeed);
            float batSpeed = Mathf.Lerp(_settings.MinBatSpeed, _settings.MaxBatSpeed, normalized);

            Vector2 delta = position - _touchStart;
            // Taking the absolute x makes left and right swipes equivalent, and a positive delta.y
            // gives a positive angle. For example, a 45° swipe with influence 0.2 yields 9°, which
            // is then clamped to ±MaxAttackAdjust.
            float angleDegrees = Mathf.Atan2(delta.y, Mathf.Abs(delta.x)) * Mathf.Rad2Deg * _settings.SwipeAngleInfluence;
            float attack = Mathf.Clamp(angleDegrees, -_settings.MaxAttackAdjust, _settings.MaxAttackAdjust);

            _swing = new SwingCommand(_launchTime, batSpeed, attack, normalized);
            _hasSwing = true;
        }

        /// <summary>
        /// The height is floored at 1 pixel to keep the divisions finite.
        /// </summary>
        private static float ScreenScale() => Mathf.Max(1f, Screen.height);
    }
}
