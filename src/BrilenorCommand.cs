/*
 * Plain data holder that pairs a command type with one integer value.
 */
using UnityEngine;

namespace Brilenor.UnityKit.WinBle
{
    public class BrilenorCommand 
    {
        public BrilenorCommandType type;
        public int value;
    }
}
