// Stand-in for Valheim's FootStep (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class FootStep : MonoBehaviour
{
}
