/*
 * Numbered kinds of creature piece: body, abdomen, leg and palp.
 */
namespace Huntsman;

public enum PieceKind
{
    Body = 0,
    Abdomen = 1,
    Leg = 2,
    Palp = 3,
}
