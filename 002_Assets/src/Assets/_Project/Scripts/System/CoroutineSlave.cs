/*
  	Usage:
  	CoroutineSlave.Begin(MyCoRoutine());
  	CoroutineSlave.Wait(www, Handler);
  	CoroutineSlave.Delay(MyMethod, 13f);
  	CoroutineSlave.Stop(MyCoRoutine());
*/
using UnityEngine;
using System.Collections;

/// <summary>
/// Static front for running coroutines on a scene object that exists only while work is running.
/// Begin, Wait and Delay all go through HandleCoroutine, which wraps the work in CoroutineHandler
/// so that a running count is kept. The object is created on first use and destroyed when the count
/// falls to zero.
/// </summary>
public class CoroutineSlave : MonoBehaviour
{
	private static CoroutineSlave _Instance = null;
	/// <summary>
	/// Creates the host object lazily. After DestroyInstance has run, the next access builds a
	/// fresh one, so callers never see null.
	/// </summary>
	private static CoroutineSlave Instance
	{
		get
		{
			if (!_Instance)
				CreateInstance();

			return _Instance;
		}
	}

	public uint _ActiveCoroutines = 0;
	private uint ActiveCoroutines
	{
		get { return _ActiveCoroutines; }
		// The count is a uint. Callers guard the decrement so it never wraps below zero. Reaching
		// zero destroys the host object.
		set 
		{
			_ActiveCoroutines = value;

			// destroy ourselves if no more coroutines are running
			if (_ActiveCoroutines < 1)
				DestroyInstance();
		}
	}

	public static void Begin(IEnumerator coRoutine, Callback finished = null)
	{
		HandleCoroutine(coRoutine, finished);
	}

	public static void Stop(IEnumerator coRoutine)
	{
		if (!_Instance)
			return;

		_Instance.StopCoroutine(coRoutine); 

		if (_Instance.ActiveCoroutines > 0)
			--_Instance.ActiveCoroutines;
	}

	public static void Wait(WWW www,  Callback<WWW> response)
	{
		HandleCoroutine(WaitForWWW(www, response));
	}

	/// <summary>
	/// A zero or negative delay runs action and finished at once, in the same call, without
	/// creating the host object.
	/// </summary>
	public static void Delay(System.Action action, float delay, Callback finished = null)
	{
		if (delay <= 0)
		{
			action();
			if (finished != null)
				finished();
			return;
		}
		HandleCoroutine(DelayMethod(action, delay), finished);
	}

	private static void HandleCoroutine(IEnumerator coRoutine, Callback finished = null)
	{
		Instance.StartCoroutine(CoroutineHandler(coRoutine, finished));
	}

	/// <summary>
	/// Counts the coroutine while it runs it as a nested coroutine, then uncounts it before calling
	/// finished. If that decrement reaches zero, the host is destroyed first. If finished then
	/// starts new work, Instance simply builds another host.
	/// </summary>
	private static IEnumerator CoroutineHandler(IEnumerator coRoutine, Callback finished = null)
	{
		++Instance.ActiveCoroutines;

		yield return Instance.StartCoroutine(coRoutine);

		if (Instance.ActiveCoroutines > 0)
			--Instance.ActiveCoroutines;

		if (finished != null)
			finished();
	}

	private static IEnumerator WaitForWWW(WWW www, Callback<WWW> response)
	{
		// wait for the callback
		yield return www;
		
		// call our handler...
		response(www);
	}
	
	private static IEnumerator DelayMethod(System.Action action, float delay)
	{
		// wait for the delay
		yield return new WaitForSeconds(delay);

		// call our method
		action();
	}
	

	// add ourselves to the scene...makes it easier to see whats running and how many
	private static void CreateInstance()
	{
		if (_Instance)
			return;

		GameObject go = new GameObject("CoroutineSlave");
		// Keeps running coroutines alive across scene loads.
		Object.DontDestroyOnLoad(go);
		_Instance = go.AddComponent<CoroutineSlave>();
	}

	private static void DestroyInstance()
	{
		if (_Instance != null)
		{
			Destroy(_Instance.gameObject);
			// Clearing the field makes the Instance getter create a new host on the next call.
			_Instance = null;
		}
	}
}
