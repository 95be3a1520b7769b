/*
 * Tests whether a managed entity wraps a native annotation, by casting its native pointer and
 * asking the native entity.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;

#pragma warning disable 1591
namespace Autodesk.ProcessPower.PnPCommonDbx
{
    [WrapperAttribute("AcPpAnnotationUtils")]
    public class AnnotationUtils
    {
        public AnnotationUtils()
        {
        }

        public static bool IsAnnotation(Entity entity)
        {
          bool bIsAnnotation = false;
          unsafe
          {
            // A null cast result leaves the answer false; a null entity fails earlier, on
            // UnmanagedObject.
            AcDbEntity* pAcDbEntity = AcDbEntity.cast((AcRxObject*) entity.UnmanagedObject.ToPointer());
  	          if(pAcDbEntity != null)
            {
		          bIsAnnotation = pAcDbEntity->isAnnotation();
            }
          }
          return bIsAnnotation;
        }
    }
}
#pragma warning restore 1591
