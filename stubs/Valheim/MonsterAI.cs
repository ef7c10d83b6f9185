// Stand-in for Valheim's MonsterAI (the BaseAI of creatures that fight): the members that DorlaVan uses.
using UnityEngine;

public partial class MonsterAI : BaseAI
{
}
