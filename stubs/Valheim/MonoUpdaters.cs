// Stand-in for Valheim's MonoUpdaters (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class MonoUpdaters : MonoBehaviour
{
}
