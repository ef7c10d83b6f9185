// Stand-in for Valheim's CircleProjector (a MonoBehaviour that marks an area's circle on the ground): DorlaVan only asks
// whether an object carries one.
using UnityEngine;

public partial class CircleProjector : MonoBehaviour
{
}
