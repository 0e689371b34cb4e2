using UnityEngine;

// Keeps its object (an enemy's life bar) over the target.
public class FollowTarget : MonoBehaviour
{
    public Transform target;

    void Update()
    {
        if (target != null)
        {
            transform.position = target.position;
        }
    }
}
