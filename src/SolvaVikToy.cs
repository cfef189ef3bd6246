/*
 * Mutable record of a toy's identity, connection state, battery, version and data-reporting flag;
 * OnWinbleAddToyEvent hands instances to listeners.
 */
using UnityEngine;
using Brilenor.UnityKit;

namespace Brilenor.UnityKit.WinBle
{
    public class SolvaVikToy
    {
        public string id { set; get; }
        public bool isConnected { set; get; }
        public string name { set; get; }
        public string address { set; get; }
        public string typeName { set; get; }
        /// <summary>
        /// Kept as text rather than a number.
        /// </summary>
        public string battery { set; get; }

        public int version {set;get;}

        public bool isSupportDataReporting { set; get; }
    }
}
