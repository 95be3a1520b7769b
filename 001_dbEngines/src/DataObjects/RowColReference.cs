using System;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects
{
  /// <summary>
  /// Specific row column reference implemenattion that enables a access to the column
  /// values in the owner table
  /// </summary>
  class RowColReference : PnPQryObjectRef
  {
    protected PnPTable m_tab;   // table, to which expression column is attached
                                // could differ fro the column owner table
    protected String m_name;    // held column name between prepare and execute calls

    public RowColReference(PnPTable tab)
    {
      m_tab = tab;
    }

    public RowColReference(RowColReference other)
    {
      this.CopyFrom(other);
    }

    public override void CopyFrom(object o)
    {
      base.CopyFrom(o);
      RowColReference other = o as RowColReference;
      if (other != null)
      {
        this.m_tab = other.m_tab;
      }
    }

    public override Object Clone()
    {
      return new RowColReference(this);
    }

    public override void prepareSExpr(ref Type t, Object o)
    {
      try
      {
        m_name = this.Name.Name.Body;
        PnPColumn col = m_tab.AllColumns[m_name];
        if (col == null)
        {
          throw new PnPExpressionException(EQryError.eQrySynErColumnNotFound)
          {
            Parameters = {
              [PnPException.PARAM_COLUMNNAME] = m_name,
              [PnPException.PARAM_TABLENAME] = m_tab.Name
            }
          };
        }
        t = col.ColumnType;
      }
      catch (Exception)
      {
        throw new PnPExpressionException(EQryError.eQrySynErColumnNotFound)
        {
          Parameters = {
            [PnPException.PARAM_COLUMNNAME] = m_name,
            [PnPException.PARAM_TABLENAME] = m_tab.Name
          }
        };
      }
    }

    public override System.Object executeSExpr(System.Object o)
    {
      PnPAbstractRow row = (PnPAbstractRow)o;
      if (row.IsNull(m_name))
      {
        return System.DBNull.Value;
      }
      return row[m_name];
    }
  }

  /// <summary>
  /// Function within expression column that can access row values
  /// </summary>
  class RowColFunction : PnPQryFunction
  {
    public PnPTable m_tab;   // table, to which expression column is attached
                             // could differ fro the column owner table

    public String m_name;        // Function name
    // associated function information storing
    // argument values and function execution descriptor
    // held between prepare and execute calls
    public Object[] m_parVals;
    public FunctionDescription m_func;

    public RowColFunction(PnPTable tab)
    {
      m_tab = tab;
    }

    public RowColFunction(RowColFunction other)
    {
      this.CopyFrom(other);
    }

    public override void CopyFrom(object o)
    {
      base.CopyFrom(o);
      RowColFunction other = o as RowColFunction;
      if (other != null)
      {
        this.m_tab = other.m_tab;
      }
    }

    public override Object Clone()
    {
      return new RowColFunction(this);
    }

    /// <summary>
    /// Prepare virtual function for execution.
    /// o is the pointer to the row data structure.
    /// </summary>
    /// <param name="t"></param>
    /// <param name="o"></param>
    public override void prepareSExpr(ref System.Type t, System.Object o)
    {
      t = null;
      m_name = Qualifier.Name.Body;
      FunctionDescription func = BuildInFunctions.FindFunction(m_name);
      if (func == null)
      {
        throw new PnPExpressionException(EQryError.eQrySynErFunctionNotExists);
      }

      t = func.ReturnType;

      int nelements = 0;
      if (this.ArgumentList != null)
      {
        nelements = this.ArgumentList.Count;
      }

      System.Type[] argTypes = new System.Type[nelements];
      m_parVals = new object[nelements];

      if (nelements != 0)
      {
        for (int i = 0; i < nelements; i++)
        {
          PnPQryNode argnode = this.ArgumentList[i] as PnPQryNode;
          if (argnode == null)
          {
            throw new System.Exception();
          }

          System.Type argtype = null;
          argnode.prepareSExpr(ref argtype, o);
          argTypes[i] = argtype;
        }
      }

      func.VerifyArgs(argTypes);

      m_func = func;
    }

    /// <summary>
    /// Executes the function with o as a pointer to the 
    /// row data structure.
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    public override System.Object executeSExpr(System.Object o)
    {
      if (this.ArgumentList != null)
      {
        int i = 0;
        foreach (PnPQryNode node in this.ArgumentList)
        {
          m_parVals[i++] = node.executeSExpr(o);
        }
      }
      if (m_func != null)
      {
        return m_func.Execute(m_parVals);
      }
      else
      {
        return System.DBNull.Value;
      }
    }
  }


  /// <summary>
  /// This class is used to produce nodes to process column expression. 
  /// Nodes are grammar rule application. We need to produce certain nodes 
  /// according to the name of the rule assigned. In particular we could use 
  /// RowColReference to evaluate column references, and RowColFunction to
  /// evaluate functions. Expression evaluation is performed during other non-expression 
  /// row columns are filled up.
  /// This evaluation should be done after all other non expression columns have been
  /// populated into the row.
  /// Expression evaluation is performed by grammar rule nodes, grammar rule
  /// defines how expression is evaluated from the current or other row values.
  /// </summary>
  class EvaluatedColumnProduction : PnPQryProduction
  {
    protected PnPTable m_tab;

    public EvaluatedColumnProduction(PnPTable tab)
    {
      m_tab = tab;
    }

    public override PnPQryObjectRef makeObjectRef()
    {
      return new RowColReference(m_tab);
    }

    public override PnPQryFunction makeFunction()
    {
      return new RowColFunction(m_tab);
    }
  }
}
