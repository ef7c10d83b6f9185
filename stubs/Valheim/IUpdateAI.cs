// Stand-in for Valheim's IUpdateAI: an AI that BaseAI's shared updater ticks.
using UnityEngine;

public partial interface IUpdateAI
{
    /// <summary>One AI tick of <paramref name="deltaTime"/> seconds; false when the AI did not run.</summary>
    bool UpdateAI(float deltaTime);
}
