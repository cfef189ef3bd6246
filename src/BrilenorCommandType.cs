/*
 * Command kinds stored in BrilenorCommand.type; members take implicit integer values in
 * declaration order, starting at zero.
 */
namespace Brilenor.UnityKit.WinBle
{
    public enum BrilenorCommandType
    {
        VIBTATE,
        VIBTATE1,
        VIBTATE2,
        VIBTATE3,
        ROTATE,
        PUMP,
        THRUSTRING,
        FINGERING,
        SUCTION,
        DEPTH,
        GETBATTERY,
        POSITION,
        OSCILLATE
    }
}
