// Stand-in for Valheim's StatusEffect (a ScriptableObject): the members that DorlaVan uses.
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
}
