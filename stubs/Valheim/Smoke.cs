// Stand-in for Valheim's Smoke (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Smoke : MonoBehaviour
{
}
