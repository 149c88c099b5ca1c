namespace Huntsman;

public class Piece
{
    public string Name;
    /// <summary>
    /// Kind decides whether Leg/Seg, PalpSide or Eyes apply.
    /// </summary>
    public PieceKind Kind;
    public int Leg, Seg;               // for leg pieces: 0..7 to match Skeleton.Legs
    public int PalpSide;               // for palp pieces: +1 left, -1 right
    public bool Eyes;
    public UnityEngine.Mesh Mesh;
}
