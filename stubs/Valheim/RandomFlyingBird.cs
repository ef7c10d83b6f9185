// Stand-in for Valheim's RandomFlyingBird (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class RandomFlyingBird : MonoBehaviour
{
}
