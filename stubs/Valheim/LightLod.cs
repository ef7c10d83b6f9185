// Stand-in for Valheim's LightLod (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class LightLod : MonoBehaviour
{
}
