// Stand-in for Valheim's Piece, the part SpawnBudget reads: the registries of built pieces (all of them, and
// those that give comfort) with each piece's index in the first.
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    private static List<Piece> s_allPieces = new List<Piece>();
    private static HashSet<Piece> s_allComfortPieces = new HashSet<Piece>();

    public int m_comfort;

    private int m_myListIndex = -1;
}
