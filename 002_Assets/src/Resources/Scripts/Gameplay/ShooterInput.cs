/*
 * Base behaviour for aiming and launching a shooter. The static InputLocked flag gates every
 * instance, so InputActive is true only when the instance's own flag is set and the lock is off.
 * Start creates a hidden aiming reticle coloured by the rigidbody mass. DrawLine sphere-casts
 * along a yaw angle and draws a path from the shooter to the first hit, ending in a ring. Launch
 * uses whatever m_forceVector holds and raises ShooterLaunchedEvent one physics step later.
 */
using System.Collections;
using UnityEngine;

public class ShooterInput : CBaseComponent
{
    public delegate void ShooterLaunched(ShooterInput sender, Vector3 launchVector);
    public static event ShooterLaunched ShooterLaunchedEvent;
    
    public delegate void DirectionAimed(Vector3 direction);
    public static event DirectionAimed DirectionAimedEvent;
    
    public const float POLL_FREQUENCY = 0.1f;

    /// <summary>
    /// Starts true, so no instance takes input until the lock is cleared.
    /// </summary>
    public static bool InputLocked = true;
    
    public bool InputActive
    {
        get
        {
            return m_InputActive && !InputLocked;
        }
        
        set
        {
            m_InputActive = value;
        }
    }
    
	public ShooterData EquippedShooter { get; set; }
	
    private bool m_InputActive = false;
    
    protected AimingReticle m_Reticle;
    protected Vector3 m_forceVector;
    /// <summary>
    /// float.MaxValue guarantees that the first DrawLine call does not match and always draws.
    /// </summary>
    protected float m_PreviousAngle = float.MaxValue;
    
    protected virtual void Start()
    {
        var reticle = Instantiate(Resources.Load("Prefabs/Playfield/AimingReticle")) as GameObject;
        
        m_Reticle = reticle.GetComponent<AimingReticle>();
        m_Reticle.SetColorByMass(GetComponent<Rigidbody>().mass);

        m_Reticle.UpdateRotation(0f);
        m_Reticle.UpdatePosition(GetCachedComponent<Transform>().position);
        m_Reticle.UpdateReticle(0f);

        m_Reticle._gameobject.SetActive(false);
    }
    
    protected void Launch(bool force = true)
    {
        var rigidbody = GetCachedComponent<Rigidbody>();

        // Motion is cleared first so that the VelocityChange force alone sets the launch velocity.
        // With force false, the shooter just stops, and the event still fires with the current
        // m_forceVector.
        rigidbody.velocity = Vector3.zero;
        rigidbody.angularVelocity = Vector3.zero;
        
        GetCachedComponent<LineRenderer>().enabled = false;
        
        if (force)
        {
            GetCachedComponent<Player>().VelocityUpdate(m_forceVector);
            rigidbody.AddForce(m_forceVector, ForceMode.VelocityChange);
        }
        
        StartCoroutine(WaitAndEvent());
    }

    protected void Aimed(Vector3 angle)
    {
        if (DirectionAimedEvent != null)
        {
            DirectionAimedEvent(angle);
        }
    }
    
    protected IEnumerator WaitAndEvent()
    {
        // The wait lets the physics step apply the force before listeners react.
        yield return new WaitForFixedUpdate();
        
        if (ShooterLaunchedEvent != null)
        {
            ShooterLaunchedEvent(this, m_forceVector);
        }
    }
    
    protected void DrawLine(float angle)
    {
        // don't bother drawing line if it hasn't changed since the last frame
        if (Mathf.Approximately(angle, m_PreviousAngle))
        {
            return;
        }
        
        m_PreviousAngle = angle;
        
        var line = GetCachedComponent<LineRenderer>();
        line.enabled = true;
        
        // number of vertexes for different ends of line
        const int posnum = 1000;
        const int ringnum = 720;

        // The line has 1723 vertices: the start point, 1000 path points, hitPoint, nbhrPoint and
        // 720 ring points.
        line.SetVertexCount(posnum + 3 + ringnum);
        
        RaycastHit hit;
        
        float radius = 0.25f;

        Vector3 start = transform.position;
        
        // Each pass rebuilds the same direction and raises Aimed. The loop ends at the first hit
        // within 10 units.
        for (int k = 0; k < 5; k++)
        {
            // angle is a yaw in degrees about Y, so 0 points along +Z.
            Vector3 direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            
            Aimed(direction);

            if (Physics.SphereCast(start, radius, direction, out hit, 10f))
            {
                // Pushing the contact point out by the radius along the normal gives the sphere's
                // centre at impact.
                Vector3 hitPoint = hit.point + radius*hit.normal;

                start = hitPoint;
                
                // nbhrPoint lies one radius from hitPoint back toward the shooter, and it is where
                // the ring starts.
                Vector3 nbhrPoint = hitPoint - (hit.point - transform.position).normalized*radius;
                Vector3 difference = hitPoint - transform.position;
                
                Vector3 tempDirection = difference.normalized;
                float length = difference.magnitude;
                
                line.SetPosition(0, transform.position);
                
                for (int i = 0; i < posnum; i++)
                {
                    // step runs from 0 to 0.999, so the path points stop just short of hitPoint,
                    // which comes next.
                    float step = (float)i / posnum;
                    line.SetPosition(i + 1, transform.position + tempDirection*(length * step));
                }
                
                line.SetPosition(posnum + 1, hitPoint);
                line.SetPosition(posnum + 2, nbhrPoint);
                
                // ring is the circle that appears around the thing being aimed at
                float angle2 = Mathf.Atan2(nbhrPoint.z - hitPoint.z, nbhrPoint.x - hitPoint.x);
                
                for (int i = 0; i < ringnum; i++)
                {
                    // 0.017453292 is pi/180, so the 720 one-degree steps trace the circle of the
                    // sphere's radius twice.
                    float angle3 = 0.017453292f*i + angle2;
                    
                    line.SetPosition(posnum + 3 + i, hitPoint + new Vector3(Mathf.Cos(angle3) * radius, 0f, Mathf.Sin(angle3) * radius));
                }
                
                break;
            }
        }
    }
}
