// Stand-in for Valheim's Character (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Character : MonoBehaviour
{
}
