/*
 * Moves work from other threads onto Unity's main thread. QueueOnMainThread adds an action to a
 * static queue under a lock, and Update of the single component runs all queued actions each
 * frame. Actions wait until Current has created that component.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace Brilenor.UnityKit
{
    /// <summary>
    /// 主线程队列, 其他线程的回调放到Update里执行
    /// </summary>
    public class BrilenorForUnity : MonoBehaviour
    {
        private static BrilenorForUnity current;
        private static Queue<Action> actions = new Queue<Action>();
        private static object actionsLock = new object();   // 锁对象

        public static BrilenorForUnity Current
        {
            get
            {
                if (current == null)
                {
                    GameObject go = new GameObject("BrilenorForUnity");
                    current = go.AddComponent<BrilenorForUnity>();
                    DontDestroyOnLoad(go);
                }
                return current;
            }
        }

        public static void QueueOnMainThread(Action action)
        {
            lock (actionsLock)
            {
                actions.Enqueue(action);
            }
        }

        private void Update()
        {
            List<Action> toRun;
            lock (actionsLock)
            {
                // The queue is copied and cleared under the lock, and the actions run outside it,
                // so an action can queue more work without deadlock; that work runs next frame.
                toRun = new List<Action>(actions);
                actions.Clear();
            }
            foreach (Action action in toRun)
            {
                action();
            }
        }
    }
}
