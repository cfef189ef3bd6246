using UnityEngine;
using UnityEngine.Events;

namespace Brilenor.UnityKit.WinBle
{
    /// <summary>
    /// Event triggered when sending Pattern V2 data
    /// </summary>
    public class OnPatternV2Event : UnityEvent<PatternV2ActionType, string, int> { }

    /// <summary>
    /// Pattern v2 operation instructions.
    /// </summary>
    public enum PatternV2ActionType
    {
        /// <summary>
        /// SETUP is 0 and PLAY_OR_STOP is 1; inserting members shifts both values.
        /// </summary>
        SETUP,
        PLAY_OR_STOP
    }
}
