using System;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects
{
  /// <summary>
  /// Class describes custom function that could be used in the Expression Column
  /// </summary>
  public abstract class FunctionDescription
  {
    /// <summary>
    /// Function name
    /// </summary>
    public String Name;
    /// <summary>
    /// Array of function argument types
    /// </summary>
    public System.Type[] ArgumentTypes;
    /// <summary>
    /// Return value type
    /// </summary>
    public System.Type ReturnType;
    
    /// <summary>
    /// Represent method to verify arguments types
    /// </summary>
    /// <param name="argstype">Array of argument types</param>
    public abstract void VerifyArgs(Type[] argstype);
    /// <summary>
    /// This method actually performs function calculation
    /// </summary>
    /// <param name="args"></param>
    /// <returns></returns>
    public abstract object Execute(object[] args);
    /// <summary>
    /// Default constructor initialized data to empty the parameters
    /// </summary>
    public FunctionDescription()
    {
      Name = string.Empty;
      ArgumentTypes = null;
      ReturnType = null;
    }
    /// <summary>
    /// Constructor that initialized into to the provided values
    /// </summary>
    /// <param name="name">Function name</param>
    /// <param name="argTypes">Argument types</param>
    /// <param name="rettype">Return value type</param>
    public FunctionDescription(String name, Type[] argTypes, Type rettype)
    {
      Name = name;
      ArgumentTypes = argTypes;
      ReturnType = rettype;
    }
  };

  /// <summary>
  /// Function that converts string into uppercase string
  /// </summary>
  class ToUpperFunction : FunctionDescription
  {
    static String FuncName = "TOUPPER";

    /// <summary>
    /// Constructor initializes base data
    /// </summary>
    public ToUpperFunction()
    {
      this.Name = FuncName;
      this.ArgumentTypes = new Type[1] { typeof(String) };
      this.ReturnType = typeof(String);
    }

    /// <summary>
    /// Verify that arguments meet function requirements.
    /// Throws exception if something is wrong.
    /// </summary>
    /// <param name="argstype">Argument list</param>
    public override void VerifyArgs(Type[] argstype)
    {
      if (argstype == null || argstype.Length != 1)
      {
        throw new Exception("TOUPPER wrong arguments");
      }
    }

    /// <summary>
    /// Performs transformation/calculation of the input arguments to the resulting value
    /// </summary>
    /// <param name="args">Array of arguments converted into the internal value representation</param>
    /// <returns>Return Value</returns>
    public override object Execute(object[] args)
    {
      // null parameters are converted into DBNull
      if (args == null || args.Length == 0 || args[0] == System.DBNull.Value)
      {
        return System.DBNull.Value;
      } 

      return System.Convert.ToString(args[0]).ToUpper();
    }
  };


  /// <summary>
  /// Function that converts string into lowercase string
  /// </summary>
  class ToLowerFunction : FunctionDescription
  {
    static String FuncName = "TOLOWER";

    /// <summary>
    /// Constructor initializes base data
    /// </summary>
    public ToLowerFunction()
    {
      this.Name = FuncName;
      this.ArgumentTypes = new Type[1] { typeof(String) };
      this.ReturnType = typeof(String);
    }

    /// <summary>
    /// Verify that arguments meet function requirements.
    /// Throws exception if something is wrong.
    /// </summary>
    /// <param name="argstype">Argument list</param>
    public override void VerifyArgs(Type[] argstype)
    {
      if (argstype == null || argstype.Length != 1)
      {
        throw new Exception("TOLOWER wrong arguments");
      }
    }

    /// <summary>
    /// Performs transformation/calculation of the input arguments to the resulting value
    /// </summary>
    /// <param name="args">Array of arguments converted into the internal value representation</param>
    /// <returns>Return Value</returns>
    public override object Execute(object[] args)
    {
      // null parameters are converted into DBNull
      if (args == null || args.Length == 0 || args[0] == System.DBNull.Value)
      {
        return System.DBNull.Value;
      } 

      return System.Convert.ToString(args[0]).ToLower();
    }
  };

  /// <summary>
  /// Function that performs substring extraction
  /// </summary>
  class SubstringFunction : FunctionDescription
  {
    static String FuncName = "SUBSTRING";

    /// <summary>
    /// Constructor initializes base data
    /// </summary>
    public SubstringFunction()
    {
      this.Name = FuncName;
      this.ArgumentTypes = new Type[1] { typeof(String) };
      this.ReturnType = typeof(String);
    }

    /// <summary>
    /// Verify that arguments meet function requirements.
    /// Throws exception if something is wrong.
    /// </summary>
    /// <param name="argstype">Argument list</param>
    public override void VerifyArgs(Type[] argstype)
    {
      // allow 2 or 3 arguments
      if (argstype == null || argstype.Length < 2 || argstype.Length > 3)
      {
        throw new Exception("Substring wrong arguments");
      }
    }

    /// <summary>
    /// Performs transformation/calculation of the input arguments to the resulting value
    /// </summary>
    /// <param name="args">Array of arguments converted into the internal value representation</param>
    /// <returns>Return Value</returns>
    public override object Execute(object[] args)
    {
      // null parameters are converted into DBNull
      if (args == null || args.Length < 2 || args.Length > 3)
      {
        return System.DBNull.Value;
      }

      // check param conditions
      if (args[0] == System.DBNull.Value ||
          args[1] == System.DBNull.Value)
      {
        return System.DBNull.Value;
      }
      if (args.Length == 3 &&
          args[2] == System.DBNull.Value)
      {
        return System.DBNull.Value;
      }

      String param = System.Convert.ToString(args[0]);
      Int32 start = System.Convert.ToInt32(args[1]);
      if (start < 0 || start >= param.Length)
      {
        return String.Empty;
      }
      if (args.Length == 3)
      {
        Int32 length = System.Convert.ToInt32(args[2]);
        if (length < 0)
        {
          return String.Empty;
        }
        if (start + length < param.Length)
        {
          return param.Substring(start, length);
        }
      }

      return param.Substring(start);
    }
  };

  /// <summary>
  /// Function that convert a supplied arg into string
  /// </summary>
  class ToStringFunction : FunctionDescription
  {
    static String FuncName = "TOSTRING";

    /// <summary>
    /// Constructor initializes base data
    /// </summary>
    public ToStringFunction()
    {
      this.Name = FuncName;
      this.ArgumentTypes = new Type[1] { typeof(Object) };
      this.ReturnType = typeof(String);
    }

    /// <summary>
    /// Verify that arguments meet function requirements.
    /// Throws exception if something is wrong.
    /// </summary>
    /// <param name="argstype">Argument list</param>
    public override void VerifyArgs(Type[] argstype)
    {
      if (argstype == null || argstype.Length != 1)
      {
        throw new Exception("ToString wrong arguments");
      }
    }

    /// <summary>
    /// Performs transformation/calculation of the input arguments to the resulting value
    /// </summary>
    /// <param name="args">Array of arguments converted into the internal value representation</param>
    /// <returns>Return Value</returns>
    public override object Execute(object[] args)
    {
      // null parameters are converted into DBNull
      if (args == null || args.Length != 1)
      {
        return System.DBNull.Value;
      }

      if (args[0] == System.DBNull.Value)
      {
        return System.DBNull.Value;
      }

      return System.Convert.ToString(args[0]);
    }
  };

  /// <summary>
  /// Function that convert a supplied arg into number (double)
  /// </summary>
  class ToNumberFunction : FunctionDescription
  {
    static String FuncName = "TONUMBER";

    /// <summary>
    /// Constructor initializes base data
    /// </summary>
    public ToNumberFunction()
    {
      this.Name = FuncName;
      this.ArgumentTypes = new Type[1] { typeof(Object) };
      this.ReturnType = typeof(double);
    }

    /// <summary>
    /// Verify that arguments meet function requirements.
    /// Throws exception if something is wrong.
    /// </summary>
    /// <param name="argstype">Argument list</param>
    public override void VerifyArgs(Type[] argstype)
    {
      if (argstype == null || argstype.Length != 1)
      {
        throw new Exception("ToNumber wrong arguments");
      }
    }

    /// <summary>
    /// Performs transformation/calculation of the input arguments to the resulting value
    /// </summary>
    /// <param name="args">Array of arguments converted into the internal value representation</param>
    /// <returns>Return Value</returns>
    public override object Execute(object[] args)
    {
      // null parameters are converted into DBNull
      if (args == null || args.Length != 1)
      {
        return System.DBNull.Value;
      }

      if (args[0] == System.DBNull.Value)
      {
        return System.DBNull.Value;
      }

      try
      {
        return System.Convert.ToDouble(args[0]);
      }
      catch
      {
      }

      String val = args[0] as String;
      if (val != null)
      {
        // at this moment try to recognize fractional numbers like "1 - 3/8" or "1 3/8" or "1-3/8"
        double res = 0;
        const int state_none = 0;
        const int state_blank = 1;
        const int state_inch = 2;
        int state = state_none;
        int start = 0;
        double isign = 1;

        val = val.Trim();
        // get rid of inch symbols
        val = val.TrimEnd('\"');
        val = val.TrimEnd(' ');

        if (val.Length == 0)
        {
          return System.DBNull.Value;
        }

        if (val[0] == '-')
        {
          isign = -1;
          start++;
        }
        else if (val[0] == '+')
        {
          start++;
        }
        if (start == val.Length)
        {
          return System.DBNull.Value;
        }

        int pos = val.IndexOf('\'', start);
        if (pos != -1)
        {
          // this is the case for feet and inches measurements
          if (pos == 0)
          {
            // starts with '
            return System.DBNull.Value;
          }
        }
        else
        {
          // no quote jump to inches
          pos = start;
          goto INCHES;
        }

        double subres;
        // handle the feet part up to quote
        if (double.TryParse(val.Substring(start, pos - start), out subres))
        {
          res += 12 * subres;
        }
        else
        {
          return System.DBNull.Value;
        }

        // jump over the quote
        pos++;

        state = state_inch;
        // skip to the next meaningful symbol
        while (pos < val.Length &&
          val[pos] == ' ') pos++;

        if (pos < val.Length && val[pos] == '-')
        {
          state = state_blank;
          pos++;
        }
        
        // strip blanks
        while (pos < val.Length &&
          val[pos] == ' ') pos++;

        INCHES:
        if (pos < val.Length)
        {
          int divpos = val.IndexOf('/', pos);
          int fpos = pos;
          int vallen = val.Length;
          // check that we have a fraction
          if (divpos > 0)
          {
            vallen = -1;
            switch (state)
            {
              default:
              case state_none:
                char[] space_minus = { ' ', '-' };
                vallen = val.IndexOfAny(space_minus, pos);
                // consider the case where fraction sign preceeds space
                if (vallen > 0 && val[vallen] == ' ')
                {
                  int pos2 = val.IndexOf('-', vallen);
                  if (pos2 > 0)
                  {
                    vallen = pos2;
                  }
                }
                break;
              case state_blank:
                vallen = val.IndexOf(' ', pos);
                break;
              case state_inch:
                vallen = val.IndexOf('-', pos);
                break;
            }

            int startdiv = vallen + 1;
            if (vallen < 0 || vallen > divpos)
            {
              vallen = fpos;
              startdiv = vallen;
            }
            double num, div;
            if (startdiv < divpos &&
              divpos < val.Length - 1 &&
              double.TryParse(val.Substring(startdiv, divpos - startdiv), out num) &&
              double.TryParse(val.Substring(divpos + 1), out div) &&
              div != 0)
            {
              res += num / div;
            }
            else
            {
              return System.DBNull.Value;
            }
          }

          if (vallen > fpos)
          {
            double num;
            if (double.TryParse(val.Substring(fpos, vallen - fpos), out num))
            {
              res += num;
            }
            else
            {
              return System.DBNull.Value;
            }
          }
        }

        return res * isign;
      }

      return System.DBNull.Value;
    }
  };

  /// <summary>
  /// Function that returns a rounded value up to the provided number of decimal places
  /// </summary>
  class RoundFunction : FunctionDescription
  {
    static String FuncName = "ROUND";

    /// <summary>
    /// IEEE 754 double has up to 15-16 significant digits
    /// https://en.wikipedia.org/wiki/Double-precision_floating-point_format
    /// </summary>
    private const int DoubleSignificantDigits = 15;

    /// <summary>
    /// Constructor initializes base data
    /// </summary>
    public RoundFunction()
    {
      this.Name = FuncName;
      this.ArgumentTypes = new Type[1] { typeof(Object) };
      this.ReturnType = typeof(double);
    }

    /// <summary>
    /// Verify that arguments meet function requirements.
    /// Throws exception if something is wrong.
    /// </summary>
    /// <param name="argstype">Argument list</param>
    public override void VerifyArgs(Type[] argstype)
    {
      if (argstype == null || argstype.Length < 1 && argstype.Length > 2)
      {
        throw new Exception("Round wrong arguments");
      }
    }

    /// <summary>
    /// This method should calculate what is the minimal significant value that the IEEE754 double can represent
    /// for this value
    /// https://en.wikipedia.org/wiki/Machine_epsilon
    /// </summary>
    /// <param name="val"></param>
    /// <returns></returns>
    private static double GetMachineEpsilon(double val)
    {
      if (val == 0)
      {
        return 1e-15;
      }
      // Make sure all operands are double
      int order = (int)(Math.Floor(Math.Log10(Math.Abs(val))));
      return Math.Pow(10, order - DoubleSignificantDigits);
    }

    /// <summary>
    /// Performs transformation/calculation of the input arguments to the resulting value
    /// </summary>
    /// <param name="args">Array of arguments converted into the internal value representation</param>
    /// <returns>Return Value</returns>
    public override object Execute(object[] args)
    {
      // null parameters are converted into DBNull
      if (args == null || args.Length == 0)
      {
        return System.DBNull.Value;
      }

      if (args[0] == System.DBNull.Value)
      {
        return System.DBNull.Value;
      }

      try
      {
        var val = Convert.ToDouble(args[0]);
        // If precision isn't specified, rounding is happening to the nearest integer.
        if (args.Length == 1)
        {
          return Math.Round(val, MidpointRounding.AwayFromZero);
        }
        
        var precision = Convert.ToInt32(args[1]);
        double ms = GetMachineEpsilon(val);
        double roundDelta = Math.Pow(10, -precision);
        // if machine epsilon is less then 10% of the round delta then catenating epsilon value
        // in the direction of the sin in order to shift value to round to the min epsilon value
        // if there are already smalls
        if (ms < roundDelta * .1)
        {
          // all those small numbers are negligible so if such
          // is desired it is able to changing the value of the
          // epsilon by restricting number of significant digits in the mantissa
          return Math.Round(val + Math.Sign(val) * ms, precision, MidpointRounding.AwayFromZero);
        }
        return Math.Round(val, precision, MidpointRounding.AwayFromZero);
      }
      catch
      {
      }

      return System.DBNull.Value;
    }
  };

  class SplitFunction : FunctionDescription
  {
    static String FuncName = "SPLIT";

    /// <summary>
    /// Constructor initializes base data
    /// </summary>
    public SplitFunction()
    {
      this.Name = FuncName;
      this.ArgumentTypes = new Type[1] { typeof(String) };
      this.ReturnType = typeof(String);
    }

    /// <summary>
    /// Verify that arguments meet function requirements.
    /// Throws exception if something is wrong.
    /// </summary>
    /// <param name="argstype">Argument list</param>
    public override void VerifyArgs(Type[] argstype)
    {
      // require exactly 3 arguments
      if (argstype == null || argstype.Length != 3)
      {
        throw new Exception("Split wrong arguments");
      }
    }

    /// <summary>
    /// Performs transformation/calculation of the input arguments to the resulting value
    /// </summary>
    /// <param name="args">Array of arguments converted into the internal value representation</param>
    /// <returns>Return Value</returns>
    public override object Execute(object[] args)
    {
      // null parameters are converted into DBNull
      if (args == null || args.Length != 3)
      {
        return System.DBNull.Value;
      }

      // check param conditions
      if (args[0] == System.DBNull.Value)
      {
        return System.DBNull.Value;
      }

      try
      {

        String param = System.Convert.ToString(args[0]);
        String separator = System.Convert.ToString(args[1]);
        Int32 index = System.Convert.ToInt32(args[2]);

        String[] result = param.Split(new string[] {separator}, StringSplitOptions.None);
        // one based index should be within the valid range
        if (index < 1 || index > result.Length)
        {
          return System.DBNull.Value;
        }

        return result[index - 1];
      }
      catch
      {
      }
      return System.DBNull.Value;
    }
  };


  /// <summary>
  /// Function that converts string by trimming blanks on the left and on the right
  /// </summary>
  class TrimFunction : FunctionDescription
  {
    static String FuncName = "TRIM";
    /// <summary>
    /// Constructor initializes base data
    /// </summary>
    public TrimFunction()
    {
      this.Name = FuncName;
      this.ArgumentTypes = new Type[1] { typeof(String) };
      this.ReturnType = typeof(String);
    }

    /// <summary>
    /// Verify that arguments meet function requirements.
    /// Throws exception if something is wrong.
    /// </summary>
    /// <param name="argstype">Argument list</param>
    public override void VerifyArgs(Type[] argstype)
    {
      if (argstype == null || argstype.Length < 1 && argstype.Length > 2)
      {
        throw new Exception("Trim wrong arguments");
      }
    }

    /// <summary>
    /// Performs transformation/calculation of the input arguments to the resulting value
    /// </summary>
    /// <param name="args">Array of arguments converted into the internal value representation</param>
    /// <returns>Return Value</returns>
    public override object Execute(object[] args)
    {
      // null parameters are converted into DBNull
      if (args == null || args.Length == 0)
      {
        return System.DBNull.Value;
      }

      if (args[0] == System.DBNull.Value)
      {
        return System.DBNull.Value;
      }

      try
      {
        var param = System.Convert.ToString(args[0]);
        if (args.Length == 1)
        {
          return param.Trim();
        }

        var trimmer = System.Convert.ToString(args[1]);
        return param.Trim(trimmer.ToCharArray());
      }
      catch
      {
      }
      return System.DBNull.Value;
    }
  };


  /// <summary>
  /// Manages access to Build-in functions
  /// </summary>
  public class BuildInFunctions
  {
    static internal FunctionDescription[] s_funcarray = new FunctionDescription[]{
      new ToUpperFunction(),
      new ToLowerFunction(),
      new SubstringFunction(),
      new ToStringFunction(),
      new ToNumberFunction(),
      new RoundFunction(),
      new SplitFunction(),
      new TrimFunction()
    };

    /// <summary>
    /// Case insensitive dictionary with build-in functions.
    /// This dictionary is initialized once upon first usage of BuildInFunctions.FindFunction
    /// </summary>
    static Dictionary<String, FunctionDescription> s_functions = null;

    /// <summary>
    /// Returns the function description associated with the provided name
    /// </summary>
    /// <param name="name">Function name</param>
    /// <returns>Function description or null if nothing is found</returns>
    public static FunctionDescription FindFunction(String name)
    {
      if (s_functions == null)
      {
        s_functions = new Dictionary<String, FunctionDescription>(StringComparer.InvariantCultureIgnoreCase);

        foreach (FunctionDescription func in s_funcarray)
        {
          s_functions.Add(func.Name, func);
        }
      }

      FunctionDescription res = null;
      if (s_functions.TryGetValue(name, out res) == false)
      {
        return null;
      }

      return res;
    }
  };

  /// <summary>
  /// Represents collection of elements that could be accessed by a string key.
  /// Method Contains returns true if the key is known and false otherwise.
  /// Method Add should add element under the specified key, but throw exception
  /// if another value is already associated with the key.
  /// Method TryGet attempts to obtain the value associated with the key and
  /// return true if found, false othwerwise.
  /// </summary>
  public class PnPCIStringDictionary<T>
  {
    /// <summary>
    /// Provides access to dictionary entries
    /// </summary>
    private Dictionary<string, T> m_dict;

    /// <summary>
    /// Construct the initial dictionary and initialize its case insensitivity
    /// </summary>
    public PnPCIStringDictionary()
    {
      m_dict = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This method determines whether the dictionary contains an element
    /// with the specified key.
    /// </summary>
    /// <param name="key">Record key</param>
    /// <returns>True if present</returns>
    public bool Contains(string key)
    {
      return m_dict.ContainsKey(key);
    }

    /// <summary>
    /// Should add element under the specified key, but throw exception
    /// if another value is already associated with the key
    /// </summary>
    /// <param name="key">Record key</param>
    /// <param name="val">Record data</param>
    public virtual void Add(string key, T val)
    {
      if (this.Contains(key))
      {
        throw new System.Exception();
      }

      m_dict.Add(key, val);
    }

    /// <summary>
    /// Attempts to obtain the value associated with the key and
    /// return true if found, false othwerwise.
    /// </summary>
    /// <param name="key">Record key</param>
    /// <param name="ores">Found record data or null if nothing is found</param>
    /// <returns>True if record data was found, false otherwise</returns>
    public bool TryGetValue(string key, out T ores)
    {
      if (m_dict.TryGetValue(key, out ores))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Convinience method that calls TryGetValue but throws exception
    /// if the data could not be found
    /// </summary>
    /// <param name="key">Key, should not be null</param>
    public T this[string key]
    {
      get
      {
        T res;
        if (this.TryGetValue(key, out res) == false)
        {
          // record with the specified key is not found
          throw new System.Exception();
        }

        return res;
      }
    }

    /// <summary>
    /// Removes the element associated with the specified key
    /// </summary>
    /// <param name="key">Key, should not be null</param>
    /// <returns>true if the element is successfully removed; otherwise, false</returns>
    public bool Remove(string key)
    {
      return m_dict.Remove(key);
    }

    /// <summary>
    /// Clears all the enties in the dictionary.
    /// </summary>
    public void Clear()
    {
      m_dict.Clear();
    }
  }
}
