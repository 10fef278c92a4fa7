/*
 * At start, marks a darble by its Value. A Value of 100 or more multiplies mass by 20 and tints it
 * red, 10 to 99 multiplies mass by 10 and tints it blue, and a negative Value tints it black
 * without changing mass.
 */
using UnityEngine;

public class DarbleWeightValue : CBaseComponent
{
    public DarbleWeightValue()
    { }

	private void Start ()
	{
		int val = GetCachedComponent<Darble>().Value;
		if(val >= 100) {
			GetCachedComponent<Rigidbody>().mass *= 20;
			GetCachedComponent<Renderer>().material.color = Color.red;
		}
		else if(val >= 10) {
			GetCachedComponent<Rigidbody>().mass *= 10;
			GetCachedComponent<Renderer>().material.color = Color.blue;
		}
		else if(val < 0) {
			GetCachedComponent<Renderer>().material.color = Color.black;
		}
	}
}
