// Stand-in for Valheim's Floating (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Floating : MonoBehaviour
{
}
