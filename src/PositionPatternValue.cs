/*
 * Pairs an integer time with an integer position as one pattern point.
 */
using UnityEngine;

namespace Brilenor.UnityKit.WinBle
{
    public class PositionPatternValue
    {
        public int time;
        public int position;
    }
}
