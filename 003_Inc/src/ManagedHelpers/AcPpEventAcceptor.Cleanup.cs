/*
 * Clears m_lman so the acceptor no longer refers to it.
 */
namespace ManagedHelpers
{
    partial class AcPpEventAcceptor
    {
        private unsafe void Cleanup()
        {
            m_lman = null;
        }
    }
}
