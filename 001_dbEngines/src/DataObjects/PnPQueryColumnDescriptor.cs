/*
 * Defines runtime descriptors that tie a name to a table and a column. RTExpressionColumn is
 * abstract. Subclasses supply Reset, Next for each row, Complete and Value, and set the result
 * column, which starts null. RTColumnDescriptor pairs a name with a table column. Its table
 * variant adds nothing, and its derived variant also carries an index.
 */
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;



namespace Autodesk.ProcessPower.DataObjects
{
    internal abstract class RTExpressionColumn
    {
        private PnPTable m_tab;
        private PnPColumn m_col;
        private string m_name;
        /// <summary>
        /// Stays null until a subclass assigns it; ResultColumn and Descriptor return it as it
        /// stands.
        /// </summary>
        protected PnPColumn m_rescol;

        public RTExpressionColumn(PnPTable tab, PnPColumn col, string name)
        {
            m_tab = tab;
            m_col = col;
            m_name = name;
            m_rescol = null;
        }

        public abstract void Reset();

        public abstract object Complete();

        public abstract void Next(PnPRow row);

        /// <summary>
        /// Pairs Table with the result column rather than with Column, so the value half is null
        /// until m_rescol is set.
        /// </summary>
        public virtual KeyValuePair<PnPTable, PnPColumn> Descriptor
        {
            get
            {
                return new KeyValuePair<PnPTable, PnPColumn>(this.Table, this.m_rescol);
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public PnPTable Table
        {
            get
            {
                return m_tab;
            }
        }

        public PnPColumn Column
        {
            get
            {
                return m_col;
            }
        }

        public abstract object Value
        {
            get;
        }

        public PnPColumn ResultColumn
        {
            get
            {
                return m_rescol;
            }
        }
    }


    internal class RTColumnDescriptor
    {
        protected PnPTable m_tab;
        protected PnPColumn m_col;
        protected string m_name;

        public RTColumnDescriptor(PnPTable tab, PnPColumn col, string name)
        {
            m_tab = tab;
            m_col = col;
            m_name = name;
        }


        public string Name
        {
            get
            {
                return m_name;
            }
        }


        /// <summary>
        /// Builds a new pair from the stored table and column on each read.
        /// </summary>
        public KeyValuePair<PnPTable, PnPColumn> TableColumn
        {
            get
            {
                return new KeyValuePair<PnPTable, PnPColumn>(m_tab, m_col);
            }
        }
    }


    internal class RTTableColumnDescriptor : RTColumnDescriptor
    {
        public RTTableColumnDescriptor(PnPTable tab, PnPColumn col, string m_name)
            : base(tab, col, m_name)
        {
        }
    }


    internal class RTDerivedColumnDescriptor : RTColumnDescriptor
    {
        protected int m_index;

        /// <summary>
        /// idx is stored as given with no range check and returned by Index.
        /// </summary>
        public RTDerivedColumnDescriptor(PnPTable tab, PnPColumn col, string m_name, int idx)
            : base(tab, col, m_name)
        {
            m_index = idx;
        }


        public int Index
        {
            get
            {
                return m_index;
            }
        }
    }
}
