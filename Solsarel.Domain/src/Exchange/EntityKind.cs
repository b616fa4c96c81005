/*
 * Lists the six kinds of entity that the exchange code handles.
 */
namespace Solsarel.Domain.Exchange
{
    public enum EntityKind
    {
        Category,
        Material,
        MaterialProfile,
        DieSet,
        DieSetMaterialProfileParameters,
        TubeProgram
    }
}
