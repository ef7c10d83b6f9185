// Stand-in for Valheim's EnvMan (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    /// <summary>The sun (or moon): the scene's directional light.</summary>
    public Light m_dirLight;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
