// Stand-in for Valheim's IUpdateAI: an AI that BaseAI's shared updater ticks.
using UnityEngine;

public partial interface IUpdateAI
{
}
