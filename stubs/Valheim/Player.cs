// Stand-in for Valheim's Player (the Humanoid a person plays): the members that DorlaVan uses.
using UnityEngine;

public partial class Player : Humanoid
{
}
