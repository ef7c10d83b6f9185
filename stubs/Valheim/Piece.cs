// Stand-in for Valheim's Piece (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Piece : MonoBehaviour
{
}
