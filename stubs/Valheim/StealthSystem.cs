// Stand-in for Valheim's StealthSystem (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class StealthSystem : MonoBehaviour
{
}
