// Stand-in for Valheim's AudioMan (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class AudioMan : MonoBehaviour
{
}
