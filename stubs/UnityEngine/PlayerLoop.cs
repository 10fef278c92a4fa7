// Stand-in for the Unity player's loop: runs a frame at a time when the host or a test asks, sending the messages
// (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy), stepping coroutines, Invoke,
// Destroy and level loads. Time advances by a fixed step per frame, never from the clock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
	public static class PlayerLoop
	{
		public const float FrameStep = 0.02f;

		/// <summary>Set by the host: creates the root of the named scene when Application.LoadLevel loads it.</summary>
		public static Action<string> SceneLoader;

		static readonly List<GameObject> s_Objects = new List<GameObject>();
		static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
		static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
		static readonly List<Invocation> s_Invokes = new List<Invocation>();
		static readonly List<KeyValuePair<Object, float>> s_DestroyQueue = new List<KeyValuePair<Object, float>>();
		static readonly Dictionary<string, MethodInfo> s_Methods = new Dictionary<string, MethodInfo>();
		static readonly Dictionary<string, int> s_LevelIndices = new Dictionary<string, int>();
		static readonly Queue<Action> s_MainThreadQueue = new Queue<Action>();
		static readonly List<Task> s_Tracked = new List<Task>();
		static readonly List<Func<bool>> s_Busy = new List<Func<bool>>();
		static string s_PendingLevel;
		static AsyncOperation s_PendingLevelOperation;
		static float s_FixedAccumulator;

		class Invocation
		{
			public MonoBehaviour Target;
			public string Method;
			public float Time;
		}

		public static bool QuitRequested { get; internal set; }

		/// <summary>Set by a test that runs two starts side by side: called before each frame, it waits for this start's turn.</summary>
		public static Action BeforeFrame;

		/// <summary>Clears the world: destroys every object, resets time, input, and reloads PlayerPrefs from persistentDataPath.</summary>
		public static void Reset()
		{
			for (int pass = 0; pass < 10 && s_Objects.Count > 0; pass++)
				foreach (GameObject go in s_Objects.ToArray())
					if (!go.m_Destroyed && go.transform.parent == null)
						DestroyNow(go);
			foreach (GameObject go in s_Objects)
			{
				go.m_Destroyed = true;
				go.m_Components.ForEach(c => c.m_Destroyed = true);
			}
			s_Objects.Clear();
			s_Behaviours.Clear();
			s_Coroutines.Clear();
			s_Invokes.Clear();
			s_DestroyQueue.Clear();
			lock (s_MainThreadQueue)
				s_MainThreadQueue.Clear();
			lock (s_Tracked)
				s_Busy.Clear();
			s_PendingLevel = null;
			s_FixedAccumulator = 0f;
			QuitRequested = false;
			Time.Reset();
			Input.Reset();
			Resources.Reset();
			PlayerPrefs.Reload();
			Application.Reset();
		}

		/// <summary>Runs frames until the count is reached or Application.Quit is called.</summary>
		public static void Run(int frames)
		{
			for (int i = 0; i < frames && !QuitRequested; i++)
				RunFrame();
		}

		/// <summary>Queues an action from any thread to run on the loop's thread at the next frame.</summary>
		public static void RunOnMainThread(Action action)
		{
			lock (s_MainThreadQueue)
				s_MainThreadQueue.Enqueue(action);
		}

		/// <summary>Outside work in flight (a request on the network): each frame waits for it before it runs, so that
		/// what it hands to the loop's thread arrives within the frame, whatever the machine's speed.</summary>
		public static void Track(Task work)
		{
			lock (s_Tracked)
				s_Tracked.Add(work);
		}

		/// <summary>Outside work that has no task to wait for (a socket whose data the game has not read yet): while the
		/// test says it is busy, each frame waits, at most a few seconds, before it runs.</summary>
		public static void Track(Func<bool> busy)
		{
			lock (s_Tracked)
				s_Busy.Add(busy);
		}

		static void AwaitTracked()
		{
			Task[] tasks;
			Func<bool>[] busy;
			lock (s_Tracked)
			{
				s_Tracked.RemoveAll(t => t.IsCompleted);
				tasks = s_Tracked.ToArray();
				busy = s_Busy.ToArray();
			}
			try
			{
				Task.WaitAll(tasks, TimeSpan.FromSeconds(30));
			}
			catch (AggregateException)
			{
			}
			SpinWait.SpinUntil(() => !busy.Any(b => b()), TimeSpan.FromSeconds(5));
		}

		public static void RunFrame()
		{
			BeforeFrame?.Invoke();
			RunDestroys(); // what a user's action between frames destroyed goes before this frame, as at the end of the frame it came in
			Time.Advance(FrameStep);
			CallStarts();

			s_FixedAccumulator += Time.deltaTime;
			while (s_FixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
			{
				s_FixedAccumulator -= Time.fixedDeltaTime;
				foreach (MonoBehaviour b in Active())
					Call(b, "FixedUpdate");
				Physics.Step(Time.fixedDeltaTime);
				StepCoroutines(w => w is WaitForFixedUpdate);
			}

			CallStarts();
			AwaitTracked();
			for (;;)
			{
				Action action;
				lock (s_MainThreadQueue)
				{
					if (s_MainThreadQueue.Count == 0)
						break;
					action = s_MainThreadQueue.Dequeue();
				}
				Guard(action);
			}
			CallStarts(); // what the actions added starts before its first Update, as in Unity
			foreach (MonoBehaviour b in Active())
				Call(b, "Update");
			StepCoroutines(w => !(w is WaitForFixedUpdate) && !(w is WaitForEndOfFrame)); // null, WaitForSeconds, Coroutine, AsyncOperation, or any other value: the next frame
			RunInvokes();
			Animator.SendEvents();
			foreach (MonoBehaviour b in Active())
				Call(b, "LateUpdate");
			foreach (MonoBehaviour b in Active())
				Call(b, "OnGUI");

			RunDestroys();
			LoadPendingLevel();
			StepCoroutines(w => w is WaitForEndOfFrame);
			Input.EndFrame();
		}

		/// <summary>Creates a live scene object from a definition in the prefab form, as a saved scene holds it.</summary>
		public static GameObject CreateSceneObject(string name, string definition)
		{
			var go = (GameObject)Serialization.Clone(Serialization.BuildAsset(name, definition), null, true);
			go.name = name;
			Serialization.Activate(go);
			return go;
		}

		// ---- registry ----

		internal static void Register(GameObject go) { s_Objects.Add(go); }

		/// <summary>Every live (scene) GameObject, in creation order.</summary>
		public static IEnumerable<GameObject> LiveObjects() { return s_Objects.Where(go => !go.m_Destroyed).ToArray(); }

		static IEnumerable<MonoBehaviour> Active()
		{
			return s_Behaviours.ToArray().Where(b => !b.m_Destroyed && b.m_Awoken && b.enabled && b.m_GameObject.activeInHierarchy);
		}

		static void CallStarts()
		{
			foreach (MonoBehaviour b in Active().Where(b => !b.m_Started).ToArray())
			{
				if (b.m_Started || b.m_Destroyed || !b.enabled || !b.m_GameObject.activeInHierarchy)
					continue;
				b.m_Started = true;
				Call(b, "Start");
			}
		}

		internal static void SetAsset(GameObject go, bool asset)
		{
			go.m_IsAsset = asset;
			if (asset)
				s_Objects.Remove(go);
			else if (!s_Objects.Contains(go))
				s_Objects.Add(go);
			foreach (Component c in go.m_Components)
				if (c is MonoBehaviour mb)
				{
					if (asset)
						s_Behaviours.Remove(mb);
					else if (!s_Behaviours.Contains(mb))
						s_Behaviours.Add(mb);
				}
			foreach (Transform child in go.transform.m_Children)
				SetAsset(child.gameObject, asset);
		}

		internal static void ComponentAdded(Component c)
		{
			GameObject go = c.m_GameObject;
			if (go.m_IsAsset || !(c is MonoBehaviour mb))
				return;
			s_Behaviours.Add(mb);
			if (go.activeInHierarchy)
			{
				mb.m_Awoken = true;
				Call(mb, "Awake");
				if (mb.enabled && !mb.m_Destroyed && go.activeInHierarchy)
					Call(mb, "OnEnable");
			}
		}

		internal static void RefreshActive(GameObject go)
		{
			if (go.m_Destroyed)
				return;
			bool now = go.ComputeActive();
			if (now != go.m_ActiveInHierarchy)
			{
				go.m_ActiveInHierarchy = now;
				foreach (Component c in go.m_Components.ToArray())
				{
					if (!(c is MonoBehaviour mb) || mb.m_Destroyed || go.m_ActiveInHierarchy != now)
						continue;
					if (now)
					{
						if (!mb.m_Awoken)
						{
							mb.m_Awoken = true;
							Call(mb, "Awake");
						}
						if (mb.enabled && go.m_ActiveInHierarchy)
							Call(mb, "OnEnable");
					}
					else
					{
						StopCoroutines(mb, co => true);
						if (mb.enabled && mb.m_Awoken)
							Call(mb, "OnDisable");
					}
				}
			}
			foreach (Transform child in go.transform.m_Children.ToArray())
				RefreshActive(child.gameObject);
		}

		internal static void EnabledChanged(Behaviour b)
		{
			if (!(b is MonoBehaviour mb) || !mb.m_Awoken || mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy)
				return;
			Call(mb, mb.enabled ? "OnEnable" : "OnDisable");
		}

		// ---- destruction ----

		internal static void ScheduleDestroy(Object obj, float delay)
		{
			s_DestroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
		}

		static void RunDestroys()
		{
			var due = s_DestroyQueue.Where(kv => kv.Value <= Time.time).ToList();
			s_DestroyQueue.RemoveAll(kv => kv.Value <= Time.time);
			foreach (var kv in due)
				if (kv.Key)
					DestroyNow(kv.Key);
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj is GameObject go)
			{
				foreach (Transform child in go.transform.m_Children.ToArray())
					DestroyNow(child.gameObject);
				foreach (Component c in go.m_Components.ToArray())
					DestroyComponent(c);
				go.transform.m_Parent?.m_Children.Remove(go.transform);
				go.transform.m_Parent = null;
				go.m_Destroyed = true;
				go.m_ActiveInHierarchy = false;
				s_Objects.Remove(go);
			}
			else if (obj is Transform t)
				DestroyNow(t.gameObject);
			else if (obj is Component c)
			{
				DestroyComponent(c);
				c.m_GameObject.m_Components.Remove(c);
			}
			else
				obj.m_Destroyed = true;
		}

		static void DestroyComponent(Component c)
		{
			if (c.m_Destroyed)
				return;
			if (c is MonoBehaviour mb)
			{
				StopCoroutines(mb, co => true);
				s_Invokes.RemoveAll(i => i.Target == mb);
				if (mb.m_Awoken && mb.enabled && mb.m_GameObject.activeInHierarchy)
					Call(mb, "OnDisable");
				if (mb.m_Awoken)
					Call(mb, "OnDestroy");
				s_Behaviours.Remove(mb);
			}
			c.m_Destroyed = true;
		}

		// ---- levels ----

		internal static AsyncOperation RequestLevel(string name)
		{
			s_PendingLevel = name;
			s_PendingLevelOperation = new AsyncOperation();
			return s_PendingLevelOperation;
		}

		static void LoadPendingLevel()
		{
			if (s_PendingLevel == null)
				return;
			string level = s_PendingLevel;
			AsyncOperation op = s_PendingLevelOperation;
			s_PendingLevel = null;
			foreach (GameObject go in s_Objects.ToArray())
				if (!go.m_Destroyed && go.transform.parent == null && !go.m_DontDestroy)
					DestroyNow(go);
			Application.loadedLevelName = level;
			if (!s_LevelIndices.ContainsKey(level))
				s_LevelIndices[level] = s_LevelIndices.Count;
			if (SceneLoader != null)
				Guard(() => SceneLoader(level));
			else
				Debug.LogError("Level '" + level + "' couldn't be loaded: the host has no scene table");
			op.isDone = true;
			op.progress = 1f;
			foreach (MonoBehaviour b in Active())
				Send(b, "OnLevelWasLoaded", s_LevelIndices[level]);
		}

		// ---- messages ----

		public static MethodInfo FindMethod(Type type, string name)
		{
			string key = type.AssemblyQualifiedName + ":" + name;
			if (s_Methods.TryGetValue(key, out MethodInfo found))
				return found;
			for (Type t = type; t != null && found == null; t = t.BaseType)
				found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
					.Where(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition)
					.OrderBy(m => m.GetParameters().Length).FirstOrDefault();
			return s_Methods[key] = found;
		}

		internal static void Call(MonoBehaviour b, string message) { Send(b, message, null); }

		/// <summary>Calls the named message on the component, as Unity does, with the value if the method takes one.</summary>
		internal static bool Send(Component c, string message, object value)
		{
			MethodInfo m = FindMethod(c.GetType(), message);
			if (m == null)
				return false;
			object[] args = m.GetParameters().Length == 1 ? new[] { value } : null;
			Guard(() =>
			{
				object result = m.Invoke(c, args);
				if (result is IEnumerator routine && c is MonoBehaviour mb)
					StartCoroutine(mb, routine);
			});
			return true;
		}

		/// <summary>Sends a message to every active MonoBehaviour (OnApplicationPause, OnApplicationFocus, OnApplicationQuit).</summary>
		public static void SendToAll(string message, object value)
		{
			foreach (MonoBehaviour b in Active())
				Send(b, message, value);
		}

		static void Guard(Action action)
		{
			try
			{
				action();
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		// ---- coroutines ----

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			if (routine == null)
				return null;
			var co = new Coroutine { m_Owner = owner };
			co.m_Stack.Push(routine);
			if (!owner.m_GameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
				co.m_Done = true;
				return co;
			}
			s_Coroutines.Add(co);
			Step(co);
			return co;
		}

		internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> match)
		{
			foreach (Coroutine co in s_Coroutines.Where(c => c.m_Owner == owner && match(c)).ToArray())
			{
				co.m_Done = true;
				s_Coroutines.Remove(co);
			}
		}

		internal static bool IteratorOf(IEnumerator routine, string methodName)
		{
			return routine.GetType().Name.StartsWith("<" + methodName + ">");
		}

		static void StepCoroutines(Func<object, bool> phase)
		{
			foreach (Coroutine co in s_Coroutines.ToArray())
			{
				if (co.m_Done || !phase(co.m_Wait) || !Ready(co.m_Wait))
					continue;
				Step(co);
			}
		}

		static bool Ready(object wait)
		{
			switch (wait)
			{
				case WaitForSeconds w: return Time.time >= w.m_Until;
				case Coroutine c: return c.m_Done;
				case AsyncOperation op: return op.isDone;
				default: return true;
			}
		}

		static void Step(Coroutine co)
		{
			co.m_Wait = null;
			while (!co.m_Done)
			{
				if (co.m_Owner.m_Destroyed || co.m_Stack.Count == 0)
				{
					Finish(co);
					return;
				}
				IEnumerator top = co.m_Stack.Peek();
				bool more;
				try
				{
					more = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					Finish(co);
					return;
				}
				if (co.m_Done)
					return;
				if (!more)
				{
					co.m_Stack.Pop();
					continue;
				}
				object current = top.Current;
				if (current is IEnumerator nested && !(current is Coroutine))
				{
					co.m_Stack.Push(nested);
					continue;
				}
				if (current is WaitForSeconds w)
					w.m_Until = Time.time + w.m_Seconds;
				co.m_Wait = current;
				return;
			}
		}

		static void Finish(Coroutine co)
		{
			co.m_Done = true;
			s_Coroutines.Remove(co);
		}

		// ---- Invoke ----

		internal static void AddInvoke(MonoBehaviour target, string method, float delay)
		{
			s_Invokes.Add(new Invocation { Target = target, Method = method, Time = Time.time + delay });
		}

		static void RunInvokes()
		{
			foreach (Invocation inv in s_Invokes.Where(i => i.Time <= Time.time).ToArray())
			{
				s_Invokes.Remove(inv);
				if (!inv.Target.m_Destroyed)
					Call(inv.Target, inv.Method);
			}
		}
	}
}
