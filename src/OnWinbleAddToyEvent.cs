/*
 * Concrete UnityEvent subclasses that fix listener argument types for toy scan, connect and status
 * notifications.
 */
using UnityEngine.Events;

namespace Brilenor.UnityKit.WinBle
{
    /// <summary>
    /// Only this subclass is marked serializable, so only it can be wired in the Inspector.
    /// </summary>
    [System.Serializable]
    public class OnWinbleAddToyEvent : UnityEvent<string, SolvaVikToy> { }

    public class OnWinbleToyScanEndEvent : UnityEvent { };

    public class OnWinbleToyConnectEvent : UnityEvent<string, bool> { };

    public class OnGetToyDataReportingEnabled : UnityEvent<string> { };

    public class OnGetToyBattery : UnityEvent<string, string> { };
}
