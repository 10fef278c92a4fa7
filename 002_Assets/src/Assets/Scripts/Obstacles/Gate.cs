/*
 * Opens and closes a gate by shifting its two walls by fixed offsets. m_Open makes repeated Open
 * or Close calls do nothing, so the walls are never shifted twice in the same direction.
 */
using UnityEngine;

public class Gate : CBaseComponent
{
	public int ID;
	
	private bool m_Open = false;

    public Transform WallA;
    public Transform WallB;

    public Vector3 OffsetA = Vector3.zero;
    public Vector3 OffsetB = Vector3.zero;

    public void Open()
    {
        if (!m_Open)
        {
            m_Open = true;
            WallA.position += OffsetA;
            WallB.position += OffsetB;
        }
    }

    public void Close()
    {
        if (m_Open)
        {
            m_Open = false;
            WallA.position -= OffsetA;
            WallB.position -= OffsetB;
        }
    }
}
