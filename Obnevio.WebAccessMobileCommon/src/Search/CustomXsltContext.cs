/*
 * Lets XPath expressions call a two-argument, case-insensitive string comparison named equals.
 * ResolveFunction returns a new EqualsFunction only when the prefix maps to the namespace held in
 * EqualsFunction.Namespace and the name is "equals". Every other function and every variable
 * resolves to null. The context reports whitespace as significant and treats all documents as
 * sharing one order.
 */
using System;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileCommon.Search
{
    internal class CustomXsltContext : XsltContext
    {
        public CustomXsltContext() : base() { }
        public CustomXsltContext(NameTable table) : base(table) { }

        private class EqualsFunction : IXsltContextFunction
        {
            /// <summary>
            /// Converts an object to a string.
            /// </summary>
            /// <param name="arg"></param>
            /// <returns></returns>
            private string GetStringFromInvokeArgument(object arg)
            {
                string value;
                // A string is used as it is. For a node set only the first node's text is used and
                // later nodes are ignored. An empty node set, or any other type such as a number
                // or boolean, throws ArgumentException.
                if (arg is string)
                {
                    value = (string)arg;
                }
                else if (arg is XPathNodeIterator)
                {
                    XPathNodeIterator iter = (XPathNodeIterator)arg;
                    if (iter.MoveNext())
                    {
                        value = iter.Current.ToString();
                    }
                    else
                    {
                        throw new ArgumentException("One of argument doesn't expand as string.");
                    }
                }
                else
                {
                    throw new ArgumentException("equals() only support string or node path");
                }

                return value;
            }

            public object Invoke(XsltContext xsltContext, object[] args, System.Xml.XPath.XPathNavigator docContext)
            {
                // Compares under the current culture ignoring case, so equals('Invoice',
                // 'INVOICE') returns true. A node-set argument contributes only its first node.
                if (args.Length != 2)
                {
                    throw new ArgumentException("equals() only takes two arguments");
                }

                string field = GetStringFromInvokeArgument(args[0]);
                string value = GetStringFromInvokeArgument(args[1]);
                return String.Equals(field, value, StringComparison.CurrentCultureIgnoreCase);
            }

            public int Maxargs
            {
                get { return 2; }
            }

            public int Minargs
            {
                get { return 2; }
            }

            /// <summary>
            /// Both arguments are typed Any, so string literals and node paths reach Invoke as they
            /// are, for GetStringFromInvokeArgument to sort out.
            /// </summary>
            private XPathResultType[] m_argTypes = new XPathResultType[] { XPathResultType.Any, XPathResultType.Any };
            public const string Namespace = "http://lfwebaccessSearch.local/";
            public const string FunctionName = "equals";

            public XPathResultType ReturnType
            {
                get { return XPathResultType.Boolean; }
            }

            public XPathResultType[] ArgTypes
            {
                get { return m_argTypes; }
            }
        }

        public override bool Whitespace
        {
            get { return true; }
        }

        public override int CompareDocument(string baseUri, string nextbaseUri)
        {
            // Returning 0 treats any two documents as equal in document order.
            return 0;
        }

        public override bool PreserveWhitespace(System.Xml.XPath.XPathNavigator node)
        {
            return true;
        }

        public override IXsltContextFunction ResolveFunction(string prefix, string name, System.Xml.XPath.XPathResultType[] ArgTypes)
        {
            IXsltContextFunction function = null;
            // LookupNamespace resolves the prefix only through namespaces already added to this
            // context, so the prefix must be registered before the expression is compiled or
            // evaluated. Otherwise the lookup fails, null is returned, and the call to equals
            // cannot be resolved.
            if (this.LookupNamespace(prefix) == EqualsFunction.Namespace && name == EqualsFunction.FunctionName)
            {
                function = new EqualsFunction();
            }

            return function;
        }

        public override IXsltContextVariable ResolveVariable(string prefix, string name)
        {
            // This context defines no variables.
            return null;
        }
    }
}
