/*
 * Lets a UIRect keep updating its anchors for UpdateFrames late updates. Then it switches the rect
 * to OnEnable anchor updates and removes itself.
 */
using UnityEngine;

public class AutoDisableAnchorUpdate : MonoBehaviour {
    #region Fields

    public int UpdateFrames = 5;

    #endregion Fields

    #region Unity Overrides

    void Start() {
        if(this.GetComponent<UIRect>() == null || UpdateFrames <= 0) {
            Destroy(this);
        }
    }

    void LateUpdate() {
        // With the default of 5, the first five late updates only count down; the sixth one
        // switches the mode.
        if(UpdateFrames > 0) {
            UpdateFrames--;
            return;
        }

        UIRect t_Rect = this.GetComponent<UIRect>();
        if(t_Rect) {
            t_Rect.updateAnchors = UIRect.AnchorUpdate.OnEnable;
        }

        Destroy(this);
    }

    #endregion Unity Overrides
}
