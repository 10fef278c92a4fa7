/*
 * Each time the object is enabled, emits a one-off burst of ParticleCount particles from this
 * GameObject's ParticleSystem.
 */
using UnityEngine;

public class EmitParticles : MonoBehaviour 
{  
    private ParticleSystem mParticleSystem;

	public int ParticleCount = 30;
		
	// Use this for initialization
	void Start () 
	{	
	}
	
    void OnEnable ()
    {
        // The component is looked up on first enable and cached for later enables.
        if (mParticleSystem == null)
        {
            mParticleSystem = gameObject.GetComponent<ParticleSystem>();
        }

        mParticleSystem.Emit(ParticleCount);
    }
	
	void Update () 
	{        
	}
}
