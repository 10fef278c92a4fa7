/*
 * Derives invincibility from a map of grantor components to value strings. The shooter counts as
 * invincible while any grantor still holds at least one value, so separate sources can each grant
 * and revoke it independently.
 */
using UnityEngine;
using System.Collections.Generic;

// Holds whether the shooter is in the playfield bounds.
// Also tracks invincibility since that's used a lot in comparison

public class BoundsCheck : CBaseComponent {
	public bool InBounds { get; set; }

	public bool Invincible { get { return m_InvincibilityGrantors.Count > 0; } }

    private readonly Dictionary<MonoBehaviour, HashSet<string>> m_InvincibilityGrantors = new Dictionary<MonoBehaviour, HashSet<string>>();

	/// <summary>
	/// Adding the same grantor and value twice leaves one entry, so a single remove undoes both.
	/// </summary>
	public void AddInvincibilityGrantor(MonoBehaviour grantor, string value) {
	    if (!m_InvincibilityGrantors.ContainsKey(grantor)) {
	        m_InvincibilityGrantors.Add(grantor, new HashSet<string>());
	    }
	    m_InvincibilityGrantors[grantor].Add(value);
	}

    public void RemoveInvincibilityGrantor(MonoBehaviour grantor, string value) {
        if (m_InvincibilityGrantors.ContainsKey(grantor)) {
            m_InvincibilityGrantors[grantor].Remove(value);
            // A grantor is dropped once its last value goes, so the count behind Invincible
            // includes only grantors that still hold a value. Removing an unknown pair does
            // nothing.
            if (m_InvincibilityGrantors[grantor].Count == 0) {
                m_InvincibilityGrantors.Remove(grantor);
            }
        }
    }
}
