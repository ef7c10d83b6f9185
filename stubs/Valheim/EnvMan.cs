// Stand-in for Valheim's EnvMan (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
}
