// Stand-in for Valheim's Humanoid (a Character that carries items): the members that DorlaVan uses.
using UnityEngine;

public partial class Humanoid : Character
{
}
