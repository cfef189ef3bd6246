/*
 * Lists the kinds of data a toy can report: shakes, shake counts, stroke speed and position.
 */
namespace Brilenor.UnityKit.WinBle
{
    public enum BrilenorDataReportingEventType
    {
        SHAKE,
        SHAKE_TIMES,
        STROKE_SPEED_POSITION
    }
}
