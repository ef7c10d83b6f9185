// Stand-in for Valheim's CharacterAnimEvent (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class CharacterAnimEvent : MonoBehaviour
{
}
