/*
 * Declares a delegate type receiving the sender and a RepositoryOperationOccurredEventArgs
 * argument.
 */
namespace Autodesk.ProcessPower.PartsRepository
{
    public delegate void RepositoryOperationOccurredEventHandler(object sender, RepositoryOperationOccurredEventArgs args);
}
