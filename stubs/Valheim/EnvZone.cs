// Stand-in for Valheim's EnvZone (a MonoBehaviour on a trigger collider): inside it an environment rules in place of
// the biome's; a forcing zone overrules random events too. EnvMan looks for the zones at the player's place.
using UnityEngine;

public partial class EnvZone : MonoBehaviour
{
    public string m_environment = "";
    public bool m_force;
}
