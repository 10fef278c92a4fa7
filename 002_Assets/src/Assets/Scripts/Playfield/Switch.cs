/*
 * When a shooter enters, opens gates with a matching ID, closes all other gates and makes this the
 * only active switch. Entering an already active switch does nothing, and the gate lists are built
 * once at Start.
 */
using UnityEngine;
using System.Collections.Generic;

public class Switch : CBaseComponent
{
	public int ID;
	public bool Active;
	private List<Gate> m_Gates = new List<Gate>();
	private List<Gate> m_OtherGates = new List<Gate>();

	private void Start()
	{
		Gate[] gates = FindObjectsOfType<Gate>(); 
		foreach( Gate gate in gates )
		{
			if( gate.ID == ID )
			{
				m_Gates.Add( gate );
			}
			else
			{
				m_OtherGates.Add( gate );
			}
		}
	}

	private void OnTriggerEnter( Collider collider )
	{
		if( collider.tag == "Shooter" )
		{
			if( !Active )
			{
				Switch[] switches = FindObjectsOfType<Switch>();
				foreach( Switch sw in switches )
				{
					sw.Active = false;
				}

				Active = true;
				foreach( Gate gate in m_Gates )
				{
					Debug.Log( "Opening:" + ID );
					gate.Open();
				}

				foreach( Gate gate in m_OtherGates )
				{
					gate.Close();
				}
			}
		}
	}
}
