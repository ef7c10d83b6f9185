// Stand-in for Valheim's BaseAI (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
}
