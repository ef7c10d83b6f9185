// Stand-in for Valheim's LineAttach (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class LineAttach : MonoBehaviour
{
}
