// Stand-in for Valheim's Vector2s: the members that DorlaVan uses.
using UnityEngine;

public partial struct Vector2s
{
}
