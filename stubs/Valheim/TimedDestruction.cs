// Stand-in for Valheim's TimedDestruction: removes its object after a time.
using UnityEngine;

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    private void Awake()
    {
        Invoke(nameof(DestroyNow), m_timeout);
    }

    public void DestroyNow()
    {
        Destroy(gameObject);
    }
}
