/*
 * Tags a class or struct with tutorial step numbers. The tag can be repeated, is not inherited,
 * and is read by the step classes to match the user's current step.
 */
using System;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true, Inherited = false)]
public class TutorialStepAttribute : Attribute, IComparable<TutorialStepAttribute>
{
    private readonly uint m_Step;
    public TutorialStepAttribute(uint step) { m_Step = step; }
    public uint Step { get { return m_Step; } }
    public int CompareTo(TutorialStepAttribute other) { return (int)(m_Step - other.m_Step); }
}
