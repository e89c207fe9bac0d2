/*
 * Lets code on other threads schedule work for Unity's main thread. Callers add an action or a
 * coroutine to a static locked queue, and Update drains that queue each frame by starting every
 * item as a coroutine. Instance() must first be called on the main thread, since it uses Unity
 * object APIs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Dispatcher global pour ex�cuter du code dans le thread principal Unity.
/// </summary>
public class UnityMainThreadDispatcher : MonoBehaviour
{
    private static UnityMainThreadDispatcher _instance;
    /// <summary>
    /// Static, so items queued before an instance exists run once one does.
    /// </summary>
    private static readonly Queue<Action> _executionQueue = new Queue<Action>();

    public static UnityMainThreadDispatcher Instance()
    {
        if (_instance == null)
        {
            _instance = FindFirstObjectByType<UnityMainThreadDispatcher>();

            if (_instance == null)
            {
                GameObject obj = new GameObject("UnityMainThreadDispatcher");
                _instance = obj.AddComponent<UnityMainThreadDispatcher>();
                // Kept across scene loads so queued work survives a reload.
                DontDestroyOnLoad(obj);
            }
        }
        return _instance;
    }

    public void Enqueue(IEnumerator action)
    {
        lock (_executionQueue)
        {
            _executionQueue.Enqueue(() =>
            {
                // Each item starts here during Update, and its first step runs at once.
                StartCoroutine(action);
            });
        }
    }

    public void Enqueue(Action action)
    {
        Enqueue(WrapAction(action));
    }

    private IEnumerator WrapAction(Action action)
    {
        action.Invoke();
        yield return null;
    }

    private void Update()
    {
        lock (_executionQueue)
        {
            while (_executionQueue.Count > 0)
            {
                // The lock is held while items run, so other threads wait to enqueue until the
                // drain ends. The same thread can re-enter the lock, and anything it adds runs in
                // this same pass.
                _executionQueue.Dequeue()?.Invoke();
            }
        }
    }
}
