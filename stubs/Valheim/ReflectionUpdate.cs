// Stand-in for Valheim's ReflectionUpdate (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ReflectionUpdate : MonoBehaviour
{
}
