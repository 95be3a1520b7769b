/*
 * Declares a contract for writing an object to a stream and reading it back from one.
 */
namespace Autodesk.ProcessPower.PartsRepository.Specification
{
    public interface SpecificationPackagePart
    {
        void ToStream(System.IO.Stream stream);
        void FromStream(System.IO.Stream stream);
    }
}
