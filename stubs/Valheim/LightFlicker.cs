// Stand-in for Valheim's LightFlicker (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class LightFlicker : MonoBehaviour
{
}
