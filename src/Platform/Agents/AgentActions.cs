using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Platform.Characters;
using Platform.Interaction;
using Platform.Programs;
using Platform.World;
using UnityEngine;

namespace Platform.Agents
{
    /// <summary>
    /// The agent's hands and feet. Each action runs over frames and ends by calling its
    /// <c>done</c> exactly once with a <see cref="Result"/>. The body is driven only the way a
    /// player drives one: through <see cref="AgentInputSource"/> (move, sprint, look, jump), so the
    /// agent walks, turns and jumps with the same motor and limits a person has, and it uses
    /// things only through the <see cref="Interactor"/>'s reach and rules.
    ///
    /// One action at a time: starting one ends the action in progress as failed. While a program
    /// holds the agent (<see cref="Lock"/>) the body stands still and new actions fail.
    /// </summary>
    // Earlier than AgentInputSource (-50) and the motor (0), so the wishes set here are read by
    // both in the same frame; a jump press in particular only counts in the frame it is made.
    [DefaultExecutionOrder(-60)]
    public class AgentActions : MonoBehaviour
    {
        /// <summary>How an action ended.</summary>
        public readonly struct Result
        {
            /// <summary>True when the action did what it was asked.</summary>
            public readonly bool Success;
            /// <summary>One line for the brain: what happened, or why it failed.</summary>
            public readonly string Message;

            public Result(bool success, string message)
            {
                Success = success;
                Message = message ?? "";
            }

            public override string ToString() => (Success ? "ok: " : "failed: ") + Message;
        }

        /// <summary>The tools promise at most this long a wait, and the wait tool's own timeout is
        /// set just above it.</summary>
        const float MaxWaitSeconds = 30f;
        /// <summary>Gravity used to aim a throw's arc, in m/s².</summary>
        const float ThrowGravity = 9.81f;

        [Header("Walking")]
        [Tooltip("How close (m, level) the body must come to a point for a move there to succeed.")]
        [SerializeField] float arriveDistance = 0.6f;
        [Tooltip("How close (m, level) a path corner counts as passed.")]
        [SerializeField] float cornerDistance = 0.5f;
        [Tooltip("Seconds without getting closer before a walk counts as stuck.")]
        [SerializeField] float stuckSeconds = 3f;
        [Tooltip("How much closer (m) counts as progress.")]
        [SerializeField] float progressStep = 0.25f;
        [Tooltip("Highest obstacle (m above the feet) worth jumping over. Jump height is the motor's.")]
        [SerializeField] float maxJumpableHeight = 1f;
        [Tooltip("How far ahead of the body (m) obstacles are looked for.")]
        [SerializeField] float obstacleProbe = 0.6f;
        [SerializeField] LayerMask obstacleMask = ~0;
        [Tooltip("Seconds standing inside an entrance with nothing happening before the move fails.")]
        [SerializeField] float entranceWait = 2f;

        [Header("Turning")]
        [Tooltip("Degrees off a point that still count as facing it.")]
        [SerializeField] float facingTolerance = 3f;
        [Tooltip("Seconds a look_at may take before it gives up.")]
        [SerializeField] float turnTimeout = 3f;

        [Header("Throwing")]
        [Tooltip("Launch speed (m/s) used to aim the arc. Should match the Interactor's throw impulse.")]
        [SerializeField] float throwSpeed = 10f;

        /// <summary>One action in progress: its name, whom to tell, and its steps.</summary>
        sealed class Running
        {
            public string Name;
            public Action<Result> Done;
            /// <summary>Stepped once per frame from Update. Yields null while working and a Result
            /// to finish. Null while an entrance move waits for its program.</summary>
            public IEnumerator Steps;
            /// <summary>A move into an entrance: a program's Lock keeps it pending until Unlock.</summary>
            public bool IntoEntrance;
            public bool Ended;
        }

        AgentInputSource input;
        CharacterMotor motor;
        Interactor interactor;
        SpeechBubble speech;
        CharacterController controller;

        Running current;
        string lockReason;
        /// <summary>Filled by WorldNavigation.TryPath, then copied, since one walk replanned by a
        /// later action must not see its corners change under it.</summary>
        readonly List<Vector3> pathBuffer = new List<Vector3>();
        /// <summary>Why the last walk gave up, or null when it arrived. Read right after it ends.</summary>
        string walkFailure;

        // Looked up lazily, so the order the world builder adds the body's parts in does not
        // matter.
        AgentInputSource Wishes => input != null ? input : (input = GetComponent<AgentInputSource>());
        CharacterController Controller =>
            controller != null ? controller : (controller = GetComponent<CharacterController>());
        SpeechBubble Speech => speech != null ? speech : (speech = GetComponent<SpeechBubble>());

        /// <summary>The hands: reach, focus, carrying.</summary>
        public Interactor Interactor =>
            interactor != null ? interactor
                : (interactor = GetComponent<Interactor>() ?? GetComponentInChildren<Interactor>());

        /// <summary>The body's motor: head, grounding, speeds.</summary>
        public CharacterMotor Motor => motor != null ? motor : (motor = GetComponent<CharacterMotor>());

        /// <summary>
        /// The entity the agent is walking to, or null. An entrance admits an agent only when it
        /// is this agent's target, so walking past a door never opens a game.
        /// </summary>
        public WorldEntity CurrentTarget { get; private set; }

        /// <summary>True while an action is in progress (including a move waiting in a program).</summary>
        public bool IsBusy => current != null;

        /// <summary>What the agent is doing now, e.g. "move_to lamp-1"; "idle" when nothing.</summary>
        public string CurrentAction
        {
            get
            {
                if (current != null) return lockReason != null ? current.Name + " (" + lockReason + ")" : current.Name;
                return lockReason ?? "idle";
            }
        }

        /// <summary>The name of the last action that ended, or null.</summary>
        public string LastAction { get; private set; }

        /// <summary>How the last action ended; null until one has.</summary>
        public Result? LastResult { get; private set; }

        // ---- actions ------------------------------------------------------------------------

        /// <summary>
        /// Walk to an entity and stop within reach of it. An entrance (an entity holding a
        /// <see cref="ProgramPortal"/>) is walked into instead; the move then stays pending while
        /// the program runs and ends with <see cref="Unlock"/>'s summary, or with
        /// <see cref="Interrupt"/>'s text when the agent is turned back.
        /// </summary>
        public void MoveTo(WorldEntity target, bool sprint, Action<Result> done)
        {
            if (target == null)
            {
                Refuse("move_to", done, "no such entity");
                return;
            }
            var portal = target.GetComponent<ProgramPortal>();
            var action = Begin(Named("move_to " + target.Id, sprint), done, true);
            if (action == null) return;
            action.IntoEntrance = portal != null;
            action.Steps = MoveToEntity(target, portal, sprint);
        }

        /// <summary>Walk to a point on the ground (only x and z count).</summary>
        public void MoveTo(Vector3 point, bool sprint, Action<Result> done)
        {
            var action = Begin(Named("move_to " + Format(point), sprint), done, true);
            if (action == null) return;
            action.Steps = MoveToPoint(point, sprint);
        }

        /// <summary>Turn the head and body until they face the point.</summary>
        public void LookAt(Vector3 point, Action<Result> done)
        {
            var action = Begin("look_at " + Format3(point), done, true);
            if (action == null) return;
            action.Steps = LookAtPoint(point);
        }

        /// <summary>Use an entity (e.g. switch a lamp), walking into reach first if needed.</summary>
        public void Interact(WorldEntity target, Action<Result> done)
        {
            var action = Begin("interact " + (target != null ? target.Id : "?"), done, true);
            if (action == null) return;
            action.Steps = InteractWith(target);
        }

        /// <summary>Pick up a loose object, walking into reach first if needed.</summary>
        public void PickUp(WorldEntity target, Action<Result> done)
        {
            var action = Begin("pick_up " + (target != null ? target.Id : "?"), done, true);
            if (action == null) return;
            action.Steps = PickUpThing(target);
        }

        /// <summary>Put down what is carried.</summary>
        public void Drop(Action<Result> done)
        {
            // Letting go needs no legs, so a drop works even while someone else steers the body.
            var action = Begin("drop", done, false);
            if (action == null) return;
            action.Steps = DropCarried();
        }

        /// <summary>Throw what is carried: at the target after turning to it, else straight ahead.</summary>
        public void Throw(WorldEntity target, Action<Result> done)
        {
            var action = Begin(target != null ? "throw at " + target.Id : "throw", done, true);
            if (action == null) return;
            action.Steps = ThrowCarried(target);
        }

        /// <summary>Jump and wait to land.</summary>
        public void Jump(Action<Result> done)
        {
            var action = Begin("jump", done, true);
            if (action == null) return;
            action.Steps = JumpAndLand();
        }

        /// <summary>Do nothing for a while, at most 30 s.</summary>
        public void Wait(float seconds, Action<Result> done)
        {
            float wanted = float.IsNaN(seconds) ? 0f : seconds;
            float clamped = Mathf.Clamp(wanted, 0f, MaxWaitSeconds);
            // Waiting needs no body either.
            var action = Begin("wait " + clamped.ToString("0.#", CultureInfo.InvariantCulture) + "s", done, false);
            if (action == null) return;
            action.Steps = WaitFor(clamped, wanted > MaxWaitSeconds);
        }

        /// <summary>Say something out loud. It is instant and ends no action.</summary>
        public void Say(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            if (Speech != null)
            {
                Speech.Say(text);
                return;
            }
            // Without a bubble the words are still heard, as a world event.
            var self = GetComponent<WorldEntity>();
            WorldEvents.Record(self != null ? self.DisplayName : name, "said: \"" + text + "\"", transform.position);
        }

        /// <summary>End the action in progress as failed with the reason, and let go of every input.</summary>
        public void Stop(string reason)
        {
            End(current, Fail(string.IsNullOrEmpty(reason) ? "stopped" : reason));
            ReleaseInputs();
        }

        /// <summary>
        /// A program holds the agent: the body stands still and new actions fail with the reason.
        /// The move that walked into the program's entrance stays pending until <see cref="Unlock"/>.
        /// </summary>
        public void Lock(string reason)
        {
            lockReason = string.IsNullOrWhiteSpace(reason) ? "busy in a program" : reason;
            if (current != null)
            {
                // The entrance move has done its walking; what remains is the program's to finish.
                if (current.IntoEntrance) current.Steps = null;
                else End(current, Fail(lockReason));
            }
            ReleaseInputs();
        }

        /// <summary>The program let go: a pending entrance move ends with the summary.</summary>
        public void Unlock(string summary)
        {
            lockReason = null;
            if (current != null && current.IntoEntrance)
            {
                string place = CurrentTarget != null ? CurrentTarget.DisplayName : "the program";
                End(current, Ok(string.IsNullOrEmpty(summary) ? "came back out of " + place : summary));
            }
        }

        /// <summary>End the action in progress with the text, e.g. the teaching an agent gets when
        /// it walks into a game it has no play program for.</summary>
        public void Interrupt(string text)
        {
            End(current, Fail(string.IsNullOrEmpty(text) ? "interrupted" : text));
        }

        // ---- the frame loop -----------------------------------------------------------------

        void Update()
        {
            if (lockReason != null)
            {
                // Standing still is enforced every frame, so nothing left over can move the body
                // while a program holds it.
                ReleaseInputs();
                return;
            }

            var action = current;
            if (action == null || action.Steps == null) return;

            bool more;
            try
            {
                more = action.Steps.MoveNext();
            }
            catch (Exception error)
            {
                // One broken action must not stop the agent for good: it ends, and the brain hears why.
                Debug.LogException(error);
                End(action, Fail("internal error: " + error.Message));
                return;
            }

            if (action.Ended) return;
            if (more && action.Steps != null && action.Steps.Current is Result result) End(action, result);
            else if (!more) End(action, Fail(action.Name + " ended without a result"));
        }

        void OnDisable()
        {
            // A brain waiting on this action would otherwise wait for ever.
            End(current, Fail("the agent's actions were switched off"));
        }

        /// <summary>
        /// Makes the action the current one, ending the one in progress. Returns null (and has
        /// already told <paramref name="done"/>) when the action cannot start at all.
        /// </summary>
        Running Begin(string actionName, Action<Result> done, bool drivesBody)
        {
            // While locked, the pending entrance move is left alone: it belongs to the program.
            if (lockReason != null)
            {
                Refuse(actionName, done, lockReason);
                return null;
            }
            if (drivesBody)
            {
                if (Wishes == null || Motor == null)
                {
                    Refuse(actionName, done, "this body cannot be driven (no AgentInputSource or CharacterMotor)");
                    return null;
                }
                // The creator's takeover disables the agent's input; its wishes would reach no motor.
                if (!Wishes.isActiveAndEnabled)
                {
                    Refuse(actionName, done, "a person is controlling this body right now");
                    return null;
                }
            }

            if (current != null) End(current, Fail("replaced by " + actionName));
            current = new Running { Name = actionName, Done = done };
            return current;
        }

        /// <summary>An action that never started still ends, once, so its caller is answered.</summary>
        void Refuse(string actionName, Action<Result> done, string reason) =>
            End(new Running { Name = actionName, Done = done }, Fail(reason));

        /// <summary>Ends an action once: records it, frees the body, then tells the caller.</summary>
        void End(Running action, Result result)
        {
            if (action == null || action.Ended) return;
            action.Ended = true;
            action.Steps = null;
            if (current == action)
            {
                current = null;
                CurrentTarget = null;
                ReleaseInputs();
            }
            LastAction = action.Name;
            LastResult = result;
            // The state is settled before the caller hears, so a caller that starts the next
            // action at once finds the agent free.
            try { action.Done?.Invoke(result); }
            catch (Exception error) { Debug.LogException(error); }
        }

        void ReleaseInputs()
        {
            if (Wishes != null) Wishes.ReleaseAll();
        }

        static Result Ok(string message) => new Result(true, message);
        static Result Fail(string message) => new Result(false, message);

        // ---- action steps -------------------------------------------------------------------

        IEnumerator MoveToEntity(WorldEntity target, ProgramPortal portal, bool sprint)
        {
            CurrentTarget = target;
            string targetName = target.DisplayName;
            if (portal == null && InReach(target))
            {
                yield return Ok("already within reach of " + targetName);
                yield break;
            }

            var walk = Walk(target, portal, Vector3.zero, sprint);
            while (walk.MoveNext()) yield return null;
            if (walkFailure != null)
            {
                yield return Fail(walkFailure);
                yield break;
            }
            // An entrance ends from outside (Lock, then Unlock or Interrupt), never here.
            yield return portal != null
                ? Fail("walked into " + targetName + " but it did not open")
                : Ok("reached " + targetName);
        }

        IEnumerator MoveToPoint(Vector3 point, bool sprint)
        {
            var walk = Walk(null, null, point, sprint);
            while (walk.MoveNext()) yield return null;
            yield return walkFailure != null ? Fail(walkFailure) : Ok("arrived at " + Format(point));
        }

        IEnumerator LookAtPoint(Vector3 point)
        {
            var turn = Turn(point, turnTimeout);
            while (turn.MoveNext()) yield return null;
            Vector2 off = Wishes.AngleTo(point);
            if (Mathf.Abs(off.x) <= facingTolerance && Mathf.Abs(off.y) <= facingTolerance)
                yield return Ok("facing " + Format3(point));
            // The head only tilts so far; facing the right way with the head at its limit is as
            // good as the body gets.
            else if (Mathf.Abs(off.x) <= facingTolerance)
                yield return Ok("facing " + Format3(point) + " as far as the head tilts");
            else
                yield return Fail("could not turn to face " + Format3(point));
        }

        IEnumerator InteractWith(WorldEntity target)
        {
            if (target == null) { yield return Fail("no such entity"); yield break; }
            if (Interactor == null) { yield return Fail("this body has no hands (Interactor)"); yield break; }
            string targetName = target.DisplayName;
            var thing = target.GetComponentInChildren<IInteractable>();
            if (thing == null)
            {
                yield return Fail(targetName + " has nothing to use");
                yield break;
            }

            if (!Interactor.InReach((Component)thing))
            {
                // Refused before the walk, so the agent does not cross the map for nothing.
                if (!thing.CanInteract(Interactor))
                {
                    yield return Fail("could not use " + targetName + ": cannot be used right now");
                    yield break;
                }
                AimAt(target);
                var walk = Walk(target, null, Vector3.zero, false);
                while (walk.MoveNext()) yield return null;
                if (walkFailure != null) { yield return Fail(walkFailure); yield break; }
            }

            // Facing the thing keeps the agent's gaze (what observe reports it looks at) honest.
            var turn = Turn(target.GetBounds().center, 1.5f);
            while (turn.MoveNext()) yield return null;

            // Read before use, as the Interactor does: a toggle's prompt flips on use.
            string verb = thing.Prompt ?? "use";
            if (!Interactor.TryInteract(thing, out string reason))
            {
                yield return Fail("could not use " + targetName + ": " + reason);
                yield break;
            }
            string now = thing.Prompt;
            yield return Ok("used " + targetName + " (" + verb.ToLowerInvariant() + ")"
                            + (string.IsNullOrEmpty(now) ? "" : "; it now offers \"" + now + "\""));
        }

        IEnumerator PickUpThing(WorldEntity target)
        {
            if (target == null) { yield return Fail("no such entity"); yield break; }
            if (Interactor == null) { yield return Fail("this body has no hands (Interactor)"); yield break; }
            string targetName = target.DisplayName;
            var grabbable = target.GetComponentInChildren<Grabbable>();
            if (grabbable == null)
            {
                yield return Fail(targetName + " is not a loose object that can be picked up");
                yield break;
            }

            string reason;
            if (!Interactor.InReach(grabbable))
            {
                // Full hands, too heavy or someone else's: TryPickUp checks those before reach,
                // so it gives its own reason here without the walk.
                if (Interactor.Carried != null || !grabbable.CanBeCarried || grabbable.IsCarried)
                {
                    Interactor.TryPickUp(grabbable, out reason);
                    yield return Fail("could not pick up " + targetName + ": " + reason);
                    yield break;
                }
                AimAt(target);
                var walk = Walk(target, null, Vector3.zero, false);
                while (walk.MoveNext()) yield return null;
                if (walkFailure != null) { yield return Fail(walkFailure); yield break; }
            }

            var turn = Turn(grabbable.transform.position, 1.5f);
            while (turn.MoveNext()) yield return null;

            if (!Interactor.TryPickUp(grabbable, out reason))
            {
                yield return Fail("could not pick up " + targetName + ": " + reason);
                yield break;
            }
            // The head comes back up, as a person's does, so the object is held at eye height in
            // front rather than down at the ground where it lay.
            var ahead = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            var lift = Turn(Motor.Head.position + ahead.normalized * 5f, 0.5f);
            while (lift.MoveNext()) yield return null;
            yield return Ok("picked up " + targetName);
        }

        IEnumerator DropCarried()
        {
            var carried = Interactor != null ? Interactor.Carried : null;
            if (carried == null) { yield return Fail("not carrying anything"); yield break; }
            string carriedName = NameOf(carried);
            Interactor.Drop();
            yield return Ok("put down " + carriedName);
        }

        IEnumerator ThrowCarried(WorldEntity target)
        {
            var carried = Interactor != null ? Interactor.Carried : null;
            if (carried == null) { yield return Fail("not carrying anything to throw"); yield break; }
            string carriedName = NameOf(carried);

            Vector3 direction;
            if (target != null)
            {
                Vector3 aim = target.GetBounds().center;
                var turn = Turn(aim, 1.5f);
                while (turn.MoveNext()) yield return null;
                // The hands may have let go while turning (a program, a person, a destroyed prop).
                if (Interactor.Carried != carried) { yield return Fail("no longer carrying " + carriedName); yield break; }
                direction = ArcTowards(carried.transform.position, aim);
            }
            else
            {
                // Straight ahead with a little loft, so an unaimed throw carries instead of
                // hitting the ground at the agent's feet.
                Vector3 ahead = Vector3.ProjectOnPlane(Interactor.Eye.forward, Vector3.up);
                if (ahead.sqrMagnitude < 0.0001f) ahead = transform.forward;
                direction = (ahead.normalized + Vector3.up * 0.25f).normalized;
            }

            Interactor.Throw(direction);
            yield return Ok(target != null ? "threw " + carriedName + " at " + target.DisplayName : "threw " + carriedName);
        }

        IEnumerator JumpAndLand()
        {
            // A jump starts from the ground: one already in the air lands first.
            float landFirstBy = Time.time + 2f;
            while (!Motor.IsGrounded && Time.time < landFirstBy) yield return null;
            if (!Motor.IsGrounded) { yield return Fail("cannot jump: not standing on anything"); yield break; }

            // Pressed from Update, which runs before the motor, so the press is seen this frame.
            Wishes.Jump();
            float leaveBy = Time.time + 0.5f;
            yield return null;
            while (Motor.IsGrounded && Time.time < leaveBy) yield return null;
            if (Motor.IsGrounded) { yield return Fail("could not jump: something is in the way"); yield break; }

            float landBy = Time.time + 5f;
            while (!Motor.IsGrounded && Time.time < landBy) yield return null;
            yield return Motor.IsGrounded
                ? Ok("jumped and landed at " + Format(transform.position))
                : Fail("jumped but has not landed after 5 s");
        }

        IEnumerator WaitFor(float seconds, bool capped)
        {
            float until = Time.time + seconds;
            while (Time.time < until) yield return null;
            string waited = seconds.ToString("0.#", CultureInfo.InvariantCulture);
            yield return Ok(capped ? "waited " + waited + " s (the longest one wait can be)" : "waited " + waited + " s");
        }

        // ---- walking ------------------------------------------------------------------------

        /// <summary>
        /// Walks the planned path, turning toward each corner and jumping low obstacles. Ends in
        /// reach of <paramref name="entity"/>, at <paramref name="point"/> when there is no entity,
        /// or, for a <paramref name="portal"/>, never by itself: the program's Lock takes over.
        /// Yields null while walking; afterwards <see cref="walkFailure"/> says why it gave up, or
        /// is null when it arrived.
        /// </summary>
        IEnumerator Walk(WorldEntity entity, ProgramPortal portal, Vector3 point, bool sprint)
        {
            walkFailure = null;
            bool toEntity = entity != null;
            string goalName = toEntity ? entity.DisplayName : Format(point);
            var door = portal != null ? portal.GetComponent<Collider>() : null;

            // An entrance is aimed at its middle, to be walked into; anything else at its nearest
            // point, so a big building is reached at its wall rather than its centre.
            Vector3 Goal() => door != null ? door.bounds.center
                            : toEntity ? entity.ClosestPoint(transform.position)
                            : point;
            bool Arrived() => toEntity
                ? portal == null && InReach(entity)
                : Flat(point - transform.position).magnitude <= arriveDistance;

            if (Arrived()) yield break;
            if (!WorldNavigation.TryPath(transform.position, Goal(), pathBuffer, out _))
            {
                walkFailure = "no path to " + goalName;
                yield break;
            }
            var path = new List<Vector3>(pathBuffer);

            int next = 0;
            float best = float.PositiveInfinity;
            float lastProgressAt = Time.time;
            float nextJumpAt = 0f;
            float inDoorSince = -1f;
            bool triedJumpingFree = false;

            while (true)
            {
                if (toEntity && entity == null)
                {
                    walkFailure = goalName + " is gone";
                    yield break;
                }
                if (Arrived())
                {
                    Halt();
                    yield break;
                }

                Vector3 here = transform.position;
                while (next < path.Count - 1 && FlatDistance(here, path[next]) <= cornerDistance) next++;
                bool pathWalked = next >= path.Count - 1 && FlatDistance(here, path[path.Count - 1]) <= arriveDistance;

                Vector3 aim;
                float remaining;
                if (!pathWalked)
                {
                    aim = path[next];
                    remaining = FlatDistance(here, aim);
                    for (int i = next + 1; i < path.Count; i++) remaining += FlatDistance(path[i - 1], path[i]);
                }
                else if (toEntity)
                {
                    // The path ends on walkable ground near the thing; the last stretch goes
                    // straight at it (or into the door).
                    aim = Goal();
                    remaining = FlatDistance(here, aim);
                }
                else
                {
                    Halt();
                    walkFailure = "could not get closer than "
                        + FlatDistance(here, point).ToString("0.0", CultureInfo.InvariantCulture)
                        + " m to " + goalName + ": no walkable way there";
                    yield break;
                }

                // Inside the door and nothing opened: the program is busy or will not start.
                if (door != null && pathWalked && FlatDistance(here, aim) <= arriveDistance)
                {
                    Halt();
                    if (inDoorSince < 0f) inDoorSince = Time.time;
                    if (Time.time - inDoorSince > entranceWait)
                    {
                        walkFailure = "walked into " + goalName + " but it did not open"
                            + (ProgramHost.IsBusy ? " (another program is running)" : "");
                        yield break;
                    }
                    yield return null;
                    continue;
                }

                Steer(aim, sprint);

                if (remaining < best - progressStep)
                {
                    best = remaining;
                    lastProgressAt = Time.time;
                }
                else if (Time.time - lastProgressAt > stuckSeconds)
                {
                    // One jump to get free before giving up: a ledge or a low crate the probes
                    // missed often is all it is.
                    if (!triedJumpingFree && Motor.IsGrounded)
                    {
                        triedJumpingFree = true;
                        Wishes.Jump();
                        lastProgressAt = Time.time - stuckSeconds * 0.5f;
                    }
                    else
                    {
                        Halt();
                        walkFailure = "stuck at " + Format(here) + " on the way to " + goalName
                            + ": something blocks the way";
                        yield break;
                    }
                }

                if (Motor.IsGrounded && Time.time >= nextJumpAt && Wishes.Move.y > 0f && LowObstacleAhead())
                {
                    Wishes.Jump();
                    // Once per hop: the next probe waits until this jump has had time to clear it.
                    nextJumpAt = Time.time + 0.8f;
                }

                yield return null;
            }
        }

        /// <summary>Turn toward the point (level gaze) and walk forward, slowing for sharp turns.</summary>
        void Steer(Vector3 aim, bool sprint)
        {
            Vector3 to = Flat(aim - transform.position);
            if (to.sqrMagnitude < 0.0025f)
            {
                Wishes.Move = Vector2.zero;
                return;
            }
            // Looking at the point at head height keeps the head level while walking.
            Vector3 lookPoint = new Vector3(aim.x, Motor.Head.position.y, aim.z);
            Wishes.LookAtPoint(lookPoint);
            float off = Mathf.Abs(Wishes.AngleTo(lookPoint).x);
            // Walking on while facing away would circle the corner, so a big turn is made on the
            // spot and a middling one at a slower pace.
            float forward = off > 70f ? 0f : off > 35f ? 0.4f : 1f;
            Wishes.Move = new Vector2(0f, forward);
            Wishes.Sprint = sprint && off <= 35f;
        }

        void Halt()
        {
            Wishes.Move = Vector2.zero;
            Wishes.Sprint = false;
            Wishes.ClearLook();
        }

        /// <summary>
        /// Something just ahead at knee height but nothing at the jumpable height above it: a low
        /// obstacle worth hopping over. A wall (both blocked) is left to the stuck check.
        /// </summary>
        bool LowObstacleAhead()
        {
            Vector3 forward = Flat(transform.forward);
            if (forward.sqrMagnitude < 0.0001f) return false;
            forward.Normalize();

            Bounds body = Controller != null
                ? Controller.bounds
                : new Bounds(transform.position + Vector3.up, new Vector3(0.8f, 2f, 0.8f));
            // The probes start just outside the body, so they never see the body's own collider.
            float edge = Mathf.Max(body.extents.x, body.extents.z) + 0.05f;
            Vector3 start = new Vector3(body.center.x, body.min.y, body.center.z) + forward * edge;

            if (!Probe(start + Vector3.up * 0.25f, forward, obstacleProbe)) return false;
            return !Probe(start + Vector3.up * maxJumpableHeight, forward, obstacleProbe + 0.3f);
        }

        bool Probe(Vector3 origin, Vector3 direction, float length)
        {
            // Triggers (doors, zones) are walked through, never jumped.
            if (!Physics.Raycast(origin, direction, out RaycastHit hit, length, obstacleMask,
                                 QueryTriggerInteraction.Ignore))
                return false;
            // Whatever the hands hold is part of the body for this purpose.
            return !hit.collider.transform.IsChildOf(transform)
                && !(Interactor != null && Interactor.Carried != null
                     && hit.collider.transform.IsChildOf(Interactor.Carried.transform));
        }

        /// <summary>Turn toward a point until facing it or the time is up; never fails by itself.</summary>
        IEnumerator Turn(Vector3 point, float timeout)
        {
            Wishes.LookAtPoint(point);
            float until = Time.time + timeout;
            while (!Wishes.IsFacing(point, facingTolerance) && Time.time < until) yield return null;
            Wishes.ClearLook();
        }

        /// <summary>
        /// The target of a walk to use or pick something up. An entrance is left untargeted, since
        /// only a deliberate move_to of an entrance may open its program.
        /// </summary>
        void AimAt(WorldEntity target)
        {
            if (target.GetComponentInChildren<ProgramPortal>(true) == null) CurrentTarget = target;
        }

        /// <summary>In reach by the Interactor's own measure, the one its TryInteract and TryPickUp use.</summary>
        bool InReach(WorldEntity entity)
        {
            if (Interactor != null) return Interactor.InReach(entity);
            Vector3 from = transform.position;
            return Vector3.Distance(from, entity.ClosestPoint(from)) <= 1.5f;
        }

        /// <summary>
        /// The launch direction that lands a throw of <see cref="throwSpeed"/> on the point: the
        /// flatter of the two ballistic angles, or 45 degrees when the point is out of range.
        /// </summary>
        Vector3 ArcTowards(Vector3 from, Vector3 to)
        {
            Vector3 flat = Flat(to - from);
            float d = flat.magnitude;
            if (d < 0.01f) return (to - from).sqrMagnitude > 0.0001f ? (to - from).normalized : transform.forward;
            float h = to.y - from.y;
            float v2 = throwSpeed * throwSpeed;
            float root = v2 * v2 - ThrowGravity * (ThrowGravity * d * d + 2f * h * v2);
            float angle = root >= 0f
                ? Mathf.Atan((v2 - Mathf.Sqrt(root)) / (ThrowGravity * d))
                : 45f * Mathf.Deg2Rad;
            return (flat / d) * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle);
        }

        // ---- small helpers ------------------------------------------------------------------

        static string Named(string actionName, bool sprint) => sprint ? actionName + " (running)" : actionName;

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        static float FlatDistance(Vector3 a, Vector3 b) => Flat(a - b).magnitude;

        static string NameOf(Component c)
        {
            var entity = c.GetComponentInParent<WorldEntity>();
            return entity != null ? entity.DisplayName : c.name;
        }

        /// <summary>x and z only, the way walking goals are given. Invariant, so the numbers read
        /// the same to a model in every locale.</summary>
        static string Format(Vector3 p) =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0})", p.x, p.z);

        static string Format3(Vector3 p) =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", p.x, p.y, p.z);
    }
}
