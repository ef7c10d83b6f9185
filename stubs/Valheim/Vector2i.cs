// Stand-in for Valheim's Vector2i: the members that DorlaVan uses.
using UnityEngine;

public partial struct Vector2i
{
}
