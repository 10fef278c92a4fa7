// Stand-in for NGUI's EventDelegate: a callback, or a target's method by name, that a widget runs from its list with Execute.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

[Serializable]
public class EventDelegate
{
	public delegate void Callback();

	// A method's argument: the value of a property or field of an object (or of the first of its GameObject's components that has one of that name).
	[Serializable]
	public class Parameter
	{
		public UnityEngine.Object obj;
		public string field;

		public object value
		{
			get
			{
				if (string.IsNullOrEmpty(this.field))
					return obj;
				var go = obj as GameObject;
				foreach (object o in go != null ? go.GetComponents<Component>() : new object[] { obj })
				{
					PropertyInfo property = o.GetType().GetProperty(this.field, BindingFlags.Instance | BindingFlags.Public);
					if (property != null)
						return property.GetValue(o);
					FieldInfo f = o.GetType().GetField(this.field, BindingFlags.Instance | BindingFlags.Public);
					if (f != null)
						return f.GetValue(o);
				}
				return null;
			}
		}
	}

	[SerializeField] MonoBehaviour mTarget;
	[SerializeField] string mMethodName;
	[SerializeField] Parameter[] mParameters = new Parameter[0];
	Callback mCallback;

	public EventDelegate() { }
	public EventDelegate(Callback call) { mCallback = call; }

	bool isValid { get { return mCallback != null || (mTarget != null && !string.IsNullOrEmpty(mMethodName)); } }

	public void Set(MonoBehaviour target, string methodName)
	{
		mCallback = null;
		mTarget = target;
		mMethodName = methodName;
	}

	public bool Execute()
	{
		if (mCallback != null)
		{
			mCallback();
			return true;
		}
		MethodInfo method = mTarget != null && !string.IsNullOrEmpty(mMethodName) ? (mParameters.Length > 0
			? Array.Find(mTarget.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), m => m.Name == mMethodName && m.GetParameters().Length == mParameters.Length)
			: PlayerLoop.FindMethod(mTarget.GetType(), mMethodName)) : null;
		if (method == null)
			return false;
		try
		{
			method.Invoke(mTarget, method.GetParameters().Length == 0 ? null : mParameters.Length > 0 ? Array.ConvertAll(mParameters, p => Argument(p.value, method.GetParameters()[Array.IndexOf(mParameters, p)].ParameterType)) : new object[] { null });
		}
		catch (TargetInvocationException e)
		{
			ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw();
		}
		return true;
	}

	// A GameObject handed to a method that takes one of its components gets that component, as NGUI's inspector picks it.
	static object Argument(object value, Type type)
	{
		return value is GameObject go && typeof(Component).IsAssignableFrom(type) ? go.GetComponent(type) : value;
	}

	public static void Execute(List<EventDelegate> list)
	{
		if (list == null)
			return;
		for (int i = 0; i < list.Count; )
		{
			EventDelegate del = list[i];
			if (del != null)
			{
				try
				{
					del.Execute();
				}
				catch (Exception e)
				{
					UnityEngine.Debug.LogException(e);
				}
				if (i >= list.Count)
					break;
				if (list[i] != del)
					continue;
			}
			++i;
		}
	}

	public static bool IsValid(List<EventDelegate> list)
	{
		if (list != null)
			foreach (EventDelegate del in list)
				if (del != null && del.isValid)
					return true;
		return false;
	}

	public static EventDelegate Set(List<EventDelegate> list, Callback callback)
	{
		if (list == null)
			return null;
		var del = new EventDelegate(callback);
		list.Clear();
		list.Add(del);
		return del;
	}

	internal static void Add(List<EventDelegate> list, EventDelegate del)
	{
		if (del.mCallback != null)
			Add(list, del.mCallback);
		else if (!list.Contains(del))
			list.Add(del);
	}

	public static EventDelegate Add(List<EventDelegate> list, Callback callback)
	{
		if (list == null)
			return null;
		foreach (EventDelegate existing in list)
			if (existing != null && existing.mCallback != null && existing.mCallback == callback)
				return existing;
		var del = new EventDelegate(callback);
		list.Add(del);
		return del;
	}
}
