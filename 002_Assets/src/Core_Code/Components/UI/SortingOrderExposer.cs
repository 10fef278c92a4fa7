/*
 * Applies the inspector-set sorting layer and order to this object's Renderer on Awake.
 */
using UnityEngine;

public class SortingOrderExposer : MonoBehaviour
{
    public int SortingOrder;
    public string SortingLayerName = "Default";

    private void Awake()
    {
        GetComponent<Renderer>().sortingLayerName = SortingLayerName;
        GetComponent<Renderer>().sortingOrder = SortingOrder;
    }
}
