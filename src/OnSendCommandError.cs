/*
 * Concrete UnityEvent subclass whose listeners receive a string and an int.
 */
using UnityEngine.Events;

namespace Brilenor.UnityKit.WinBle
{
    public class OnSendCommandError : UnityEvent<string, int> { };
}
