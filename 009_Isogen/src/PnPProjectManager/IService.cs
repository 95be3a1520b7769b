/*
 * Internal service contract with Initialize and Terminate steps, each returning a bool.
 */
namespace Autodesk.ProcessPower.ProjectManager
{
    internal interface IService
    {
        bool Initialize();

        bool Terminate();
    }
}
