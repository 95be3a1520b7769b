/*
 * Declares four internal states numbered implicitly from zero, None being the default.
 */
namespace Autodesk.ProcessPower.PartsRepository
{
    internal enum NodeState
    {
        None,
        Qualfied,
        NotQualfied,
        Decomposed
    }
}
