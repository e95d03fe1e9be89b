/*
 * Deactivates its own game object as soon as Unity calls Awake.
 */
using UnityEngine;
using BehaviorDesigner.Runtime.Tasks;

public class UIDisableInStable : MonoBehaviour
{
    void Awake()
    {
        this.gameObject.SetActive(false);
    }
}
