// Plain stand-in for the Unity engine (part: Awaitable), written from the project's callers, not Unity's code.
// `await Awaitable.NextFrameAsync()` resumes on the next frame, on the main loop, as the engine's does.
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    /// <summary>Something to await that finishes on a later frame of the main loop.</summary>
    public sealed class Awaitable
    {
        readonly CancellationToken token;

        Awaitable(CancellationToken token) { this.token = token; }

        /// <summary>Resumes the awaiting code on the next frame; throws OperationCanceledException if the token was cancelled.</summary>
        public static Awaitable NextFrameAsync(CancellationToken cancellationToken = default)
        {
            return new Awaitable(cancellationToken);
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        static void Schedule(Action continuation)
        {
            if (EngineLoop.OnMainThread) { EngineLoop.OnNextFrame(continuation); return; }
            // From another thread: the main loop runs it between frames, and it waits one more frame there.
            EngineLoop.Post(() => EngineLoop.OnNextFrame(continuation));
        }

        public readonly struct Awaiter : INotifyCompletion
        {
            readonly Awaitable owner;

            internal Awaiter(Awaitable owner) { this.owner = owner; }

            /// <summary>Never done at once: the awaiting code always waits for the next frame.</summary>
            public bool IsCompleted => false;

            public void OnCompleted(Action continuation) => Schedule(continuation);

            public void GetResult() => owner.token.ThrowIfCancellationRequested();
        }
    }
}
