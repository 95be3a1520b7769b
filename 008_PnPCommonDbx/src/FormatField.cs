/*
 * Holds one field definition as a plain record of public fields: where the value comes from
 * (meSource), which class or category and property it reads, its format characters, autogen key
 * and delimiter, several flags, and the value itself. The copy constructor and op_Equality are the
 * only logic, and they differ in scope: copying carries all fourteen fields, while equality
 * ignores mbUseMate and msValue.
 */
using Autodesk.AutoCAD.Runtime;


#pragma warning disable 1591

namespace Autodesk.ProcessPower.PnPCommonDbx
{
  [WrapperAttribute("AcPpFormatField")]
  public class FormatField
  {
          public Autodesk.ProcessPower.PnPCommonDbx.FormatSource meSource;

          public string msClassOrCategory;

          public string msPropertyName;

          public string msFormatCharacters;

          public string msAutogenKey;

          public string msDelimiter;

          public bool mbAutogenSourceIsProject;

          public bool mbContrUnique;

          public bool mbAutogen;

          public bool mbOptional;

          public bool mbAssignBack;

          public bool mbFormat;

          public bool mbUseMate;

          public string msValue;

          /// <summary>
          /// Copies each field from inField one by one; a null inField throws
          /// NullReferenceException on the first read.
          /// </summary>
          public FormatField(FormatField inField)
          {
            meSource = inField.meSource;
            msClassOrCategory = inField.msClassOrCategory;
            msPropertyName = inField.msPropertyName;
            msFormatCharacters = inField.msFormatCharacters;
            msAutogenKey = inField.msAutogenKey;
            msDelimiter = inField.msDelimiter;
            mbAutogenSourceIsProject = inField.mbAutogenSourceIsProject;
            mbContrUnique = inField.mbContrUnique;
            mbAutogen = inField.mbAutogen;
            mbOptional = inField.mbOptional;
            mbAssignBack = inField.mbAssignBack;
            mbFormat = inField.mbFormat;
            mbUseMate = inField.mbUseMate;
            msValue = inField.msValue;
          }

    /// <summary>
    /// Sets five flags to false; every other field keeps its C# default: null strings, false bools,
    /// and the zero value of FormatSource.
    /// </summary>
    public FormatField()
    {
      mbContrUnique = false;
      mbAutogen = false;
      mbOptional = false;
      mbAssignBack = false;
      mbFormat = false;
    }

    /// <summary>
    /// Declared as an ordinary instance method, so it is called as a.op_Equality(b) and is not a ==
    /// operator; strings compare by content, and two fields differing only in msValue or mbUseMate
    /// return true.
    /// </summary>
    public bool op_Equality(FormatField inField)
    {
        if (     mbContrUnique == inField.mbContrUnique
              && mbAutogen == inField.mbAutogen
              && mbOptional == inField.mbOptional
              && mbAssignBack == inField.mbAssignBack
              && mbFormat == inField.mbFormat
              && meSource == inField.meSource
              && msClassOrCategory == inField.msClassOrCategory
              && msPropertyName == inField.msPropertyName
              && msFormatCharacters == inField.msFormatCharacters
              && mbAutogenSourceIsProject == inField.mbAutogenSourceIsProject
              && msAutogenKey == inField.msAutogenKey
              && msDelimiter == inField.msDelimiter)
        {
            return true;
        }
        return false;
    }
  }
}

#pragma warning restore 1591
