/*
 * Declares ThisPointer, an empty internal class with no state or behaviour.
 */
#pragma warning disable

namespace vc.cppcli.modopts
{
    internal class ThisPointer
    {
        public ThisPointer()
        {
        }
    }
}

#pragma warning restore
