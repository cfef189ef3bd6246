/*
 * Extends BrilenorCommand with low and high stroke bounds alongside type and value.
 */
using UnityEngine;

namespace Brilenor.UnityKit.WinBle
{
    public class BrilenorSolaceProCommand : BrilenorCommand
    {
        public int strokeLow;

        public int strokeHigh;
    }
}
