// Stand-in for Valheim's PlayerProfile: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class PlayerProfile
{
}
