// Stand-in for Valheim's Piece (a MonoBehaviour): a building piece: what building it takes (its resources),
// how much farther than usual it may be placed, and whether it is placed on water.
using System;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public Requirement[] m_resources = new Requirement[0];
    public float m_extraPlacementDistance;
    public bool m_waterPiece;
}
