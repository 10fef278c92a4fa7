/*
 * Keeps this object placed relative to a target given to SetFollow. In plain mode LateUpdate pins
 * it at the target position plus a fixed offset; once SetRotateFollow enables rotation, the offset
 * swings around the target instead. It then points along the target Player's FakeVelocity each
 * physics step, or along any direction raised by ShooterInput's aim event.
 */
using UnityEngine;

public class Follow : MonoBehaviour {
    
    private GameObject		m_Target;
    private bool			m_RotateFollow = false;
    private Vector3			m_Offset = Vector3.zero;
    
    private Player			m_TargetPlayer;
    
    public void		SetFollow(GameObject target, Vector3 offset) {
        m_Target = target;
        m_Offset = offset;
    }
    
    public void SetRotateFollow(bool enabled) {
        m_RotateFollow = enabled;
        // Places the object along world forward at once, so it has a position and facing before
        // any movement or aim arrives.
        ShooterInput.DirectionAimedEvent += HandleDirectionAimed;
        HandleDirectionAimed(Vector3.forward);
    }
    
    public void ReadyRotation() {
        HandleDirectionAimed(Vector3.forward);
    }
    
    void		LateUpdate() {
        if (m_Target != null && !m_RotateFollow) {
            transform.position = m_Target.transform.position + m_Offset;
        }
    }
    
    void		FixedUpdate() {
        // make it rotate as well
        if (m_Target != null && m_RotateFollow) {
            if (m_TargetPlayer == null) {
                m_TargetPlayer = m_Target.GetComponent<Player>();
            }
            
            // Below this speed the last position and facing are kept rather than being set from a
            // tiny velocity.
            if (m_TargetPlayer.FakeVelocity.magnitude > 0.005f) {
                
                Vector3	offsetHeight = new Vector3(0, m_Offset.y, 0);
                // Only the horizontal length of the offset is kept and laid along the motion
                // direction; e.g. offset (0,2,3) with FakeVelocity (0,0,-4) gives target + (0,2,0)
                // + (0,0,-3), facing (0,0,-1).
                Vector3	offsetRot = (m_TargetPlayer.FakeVelocity.normalized * new Vector3(m_Offset.x, 0, m_Offset.z).magnitude);
                
                transform.position = m_Target.transform.position + offsetHeight
							+ offsetRot;
                
                transform.forward = m_TargetPlayer.FakeVelocity.normalized;
            }
        }
    }
    
    void		OnDestroy() {
        ShooterInput.DirectionAimedEvent -= HandleDirectionAimed;
    }
    
    private void HandleDirectionAimed(Vector3 direction) {
        if (m_RotateFollow) {
            Vector3	offsetHeight = new Vector3(0, m_Offset.y, 0);
            Vector3	offsetRot = (direction * new Vector3(m_Offset.x, 0, m_Offset.z).magnitude);
            
            transform.position = m_Target.transform.position + offsetHeight 
                        + offsetRot;
            
            transform.forward = direction;
        }
    }
}
