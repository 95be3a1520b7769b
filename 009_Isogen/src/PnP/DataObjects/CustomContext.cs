/*
 * Supplies an XsltContext that lets XPath queries call one extension function, equals with two
 * arguments, which compares its arguments as strings without regard to case. Variables are not
 * supported, and whitespace is kept.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// XPath context of the project file: the function s:equals(a, b) compares two strings ignoring case.
    /// </summary>
    internal class CustomContext : XsltContext
    {
        public CustomContext(NameTable nt) : base(nt)
        {
        }

        public override bool Whitespace { get { return true; } }

        public override bool PreserveWhitespace(XPathNavigator node) { return true; }

        public override int CompareDocument(string baseUri, string nextbaseUri) { return 0; }

        public override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] argTypes)
        {
            // The prefix is not checked, so any prefix resolves; any other name or argument count
            // returns null, which XPath treats as an unknown function.
            if (name == "equals" && argTypes.Length == 2)
                return new EqualsFunction();
            return null;
        }

        public override IXsltContextVariable ResolveVariable(string prefix, string name) { return null; }

        private class EqualsFunction : IXsltContextFunction
        {
            public int Minargs { get { return 2; } }
            public int Maxargs { get { return 2; } }
            public XPathResultType ReturnType { get { return XPathResultType.Boolean; } }
            public XPathResultType[] ArgTypes { get { return new XPathResultType[] { XPathResultType.String, XPathResultType.String }; } }

            public object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext)
            {
                // The comparison is ordinal and ignores case, so equals(@type,'PIPE') is true for
                // an attribute value of Pipe.
                return String.Compare(ToText(args[0]), ToText(args[1]), StringComparison.OrdinalIgnoreCase) == 0;
            }

            private static string ToText(object arg)
            {
                XPathNodeIterator it = arg as XPathNodeIterator;
                if (it != null)
                    return it.MoveNext() ? it.Current.Value : string.Empty;
                return Convert.ToString(arg);
            }
        }
    }
}
