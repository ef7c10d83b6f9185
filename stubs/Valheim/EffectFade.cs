// Stand-in for Valheim's EffectFade: a visual effect's part (nothing is drawn here).
using UnityEngine;

public class EffectFade : MonoBehaviour
{
}
