using UnityEngine;

namespace Platform.Characters
{
    /// <summary>
    /// The interface between a character and whatever drives it - a player, an
    /// AI, or an agent. Character code reads intent from here and never touches
    /// a concrete input device.
    /// </summary>
    public interface ICharacterInput
    {
        /// <summary>Intended move (-1..1 each axis).</summary>
        Vector2 Move { get; }

        /// <summary>Look delta for this frame.</summary>
        Vector2 LookDelta { get; }

        /// <summary>True on the frame jump is pressed.</summary>
        bool JumpPressed { get; }

        /// <summary>True while jump is held.</summary>
        bool JumpHeld { get; }

        /// <summary>Sprint modifier held.</summary>
        bool Sprint { get; }

    }
}
