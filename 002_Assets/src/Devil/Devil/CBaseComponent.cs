using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

/// <summary>
/// Base for the project's components: lazily caches gameObject, transform and GetComponent lookups.
/// </summary>
public abstract class CBaseComponent : MonoBehaviour {
    private GameObject m_GameObject;
    public GameObject _gameobject {
        get {
            if(m_GameObject != null) {
                return m_GameObject;
            }

            // Fetched once and cached. A destroyed object compares equal to null under Unity's ==
            // overload, so it is fetched again.
            return m_GameObject = this.gameObject;
        }
    }

    private Transform m_Transform;
    public Transform _transform {
        get {
            if(m_Transform != null) {
                return m_Transform;
            }

            return m_Transform = this.transform;
        }
    }

    /// In editor use for GetComponent calls to explicitly check
    /// for component, and null if it does not exist
    private readonly Dictionary<Type, Component> m_CompReferences = new Dictionary<Type, Component>();
    /// <summary>
    /// Caches one lookup per type, misses included. A null or destroyed entry triggers a fresh
    /// GetComponent on every call, so a component added later is still found.
    /// </summary>
    public T GetCachedComponent<T>() where T : UnityEngine.Component {
        Type t_TypeObj = typeof(T);
        T t_Result = null;
        if(m_CompReferences.ContainsKey(t_TypeObj)) {
            if(m_CompReferences[t_TypeObj] == null) {
                t_Result = this.GetComponent<T>();
                m_CompReferences[t_TypeObj] = t_Result;
            } else {
                t_Result = m_CompReferences[t_TypeObj] as T;
            }
        } else {
            t_Result = this.GetComponent<T>();
            m_CompReferences.Add(t_TypeObj, t_Result);
        }

        return t_Result;
    }

    /// <summary>
    /// Shortcut for setting enabled to true
    /// </summary>
    public void vEnable() {
        this.enabled = true;
    }

    /// <summary>
    /// Shortcut for setting enabled to false;
    /// </summary>
    public void vDisable() {
        this.enabled = false;
    }

    /// <summary>
    /// An register this method as a coroutine to have it called
    /// as many times per second as defined by p_rFrequency.
    /// </summary>
    /// <param name="p_rFrequency">Number of times per second to call this method</param>
    protected IEnumerator coUpdate(float p_rFrequency) {
        // Frequency is clamped to at least 0.01, so the delay is never above 100 s. For example, 4
        // gives 0.25 s, and 0 or a negative value gives 100 s.
        float t_rDelay = 1f / Mathf.Max(p_rFrequency, 0.01f);
        while(true) {
            // Runs once straight away, before the first wait.
            vSlowUpdate();

            yield return new WaitForSeconds(t_rDelay);
        }
    }

    /// <summary>
    /// The method you want to get called 'p_rFrequency' times per second.
    /// </summary>
    protected virtual void vSlowUpdate() {
        // intentially empty
    }

    /// <summary>
    /// DO NOT use in any run-time or production code. This is only to be used in Editor scripts
    /// and unity editor defined components used in scene construction
    /// </summary>
    public virtual void vEditorInitialize() {
        // intentionaly empty. Implemented in sub classes, but empty
        // here since not all components will use this
    }

    /// <summary>
    /// Recursively searches all parents to find the first component
    /// of type T
    /// </summary>
    public T GetComponentInParents<T>() where T : Component {
        // Starts at the parent, so a T on this object itself is never returned.
        Transform t_Parent = this.GetCachedComponent<Transform>().parent;
        while(t_Parent != null) {
            T t_Result = t_Parent.GetComponent<T>();
            if(t_Result) {
                return t_Result;
            }

            t_Parent = t_Parent.parent;
        }

        return null;
    }

    /// <summary>
    /// Ordered from the nearest parent up to the root. Returns an empty array, never null, when
    /// nothing matches.
    /// </summary>
    public T[] GetComponentsInParents<T>() where T : Component {
        List<T> t_Result = new List<T>();
        Transform t_Parent = this.GetCachedComponent<Transform>().parent;
        while(t_Parent != null) {
            T t_CurrentResult = t_Parent.GetComponent<T>();
            if(t_CurrentResult) {
                t_Result.Add(t_CurrentResult);
            }

            t_Parent = t_Parent.parent;
        }

        return t_Result.ToArray();
    }
}
