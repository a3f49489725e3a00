/*
 * Base classes that map configuration objects onto XML elements through an XPathNavigator held in
 * m_node. ConfigNode supplies attribute and child element helpers that pass text through
 * XmlConvert name encoding, and ConfigNode<T> adds a data contract view. ListConfigNode wraps each
 * child matching a name as a T at construction and keeps InternalList in step with the XML as
 * nodes are added or cleared. Its three-parameter form converts the whole list to and from a
 * contract list by rebuilding all child nodes.
 */
using Obnevio.WebAccessMobileConfig.DataContract;
using Obnevio.WebAccessMobileConfig.Util;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.XPath;
using System.Web.Hosting;
using System.Collections;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    public abstract class ConfigNode
    {
        protected XPathNavigator m_node;

        public ConfigNode(XPathNavigator node)
        {
            m_node = node;
        }

        public ConfigNode()
        { }

        protected void SetAttribute(string name, string value)
        {
            // Name and value are both encoded with XmlConvert.EncodeName, so characters not
            // allowed in XML names are escaped; "a b", for example, is stored as "a_x0020_b".
            name = XmlConvert.EncodeName(name);
            value = XmlConvert.EncodeName(value);
            // A clone is moved onto the attribute so m_node stays on the element; a new attribute
            // is created on the element itself.
            XPathNavigator nav = m_node.Clone();
            if (nav.MoveToAttribute(name, ""))
            {
                nav.SetValue(value);
            }
            else
            {
                m_node.CreateAttribute("", name, "", value);
            }
        }

        protected void SetAttribute(string name, bool value)
        {
            // Writes "True" or "False", which bool.TryParse in GetBooleanAttribute reads back.
            SetAttribute(name, value.ToString());
        }

        protected string GetAttribute(string propName)
        {
            return XmlConvert.DecodeName(GetAttribute(propName, ""));
        }

        protected string GetAttribute(string propName, string def)
        {
            string v;
            // An empty attribute is treated like a missing one, and the default is decoded as
            // well.
            if (string.IsNullOrEmpty(v = m_node.GetAttribute(propName, "")))
            {
                v = def;
            }
            return XmlConvert.DecodeName(v);
        }

        protected bool GetBooleanAttribute(string propName, bool def = false)
        {
            bool val;
            // The default goes in as text, so a missing attribute returns def; an unparseable
            // value falls back to def too.
            if (bool.TryParse(GetAttribute(propName, def.ToString()), out val))
            {
                return val;
            }

            return def;
        }

        protected XPathNavigator GetOrCreateSingleChildNode(string name)
        {
            // name serves both as an XPath query relative to this element and as the element name
            // to append; when nothing matches, an empty element is added and then returned.
            if (m_node.SelectSingleNode(name) == null)
            {
                m_node.AppendChildElement(string.Empty, name, string.Empty, null);
            }
            return m_node.SelectSingleNode(name);
        }

        protected IEnumerable<XPathNavigator> GetAllChildren(string name)
        {
            // Lazy: the query runs only as the caller enumerates, yielding a navigator on each
            // match in turn.
            var it = m_node.Select(name);
            while (it.MoveNext())
            {
                yield return it.Current;
            }
        }

        public void Remove()
        {
            m_node.DeleteSelf();
        }
    }

    public abstract class ConfigNode<T> : ConfigNode where T : BaseDataContract
    {
        public ConfigNode(XPathNavigator node) : base(node) { }
        public ConfigNode() { }

        /// <summary>
        /// Concrete nodes convert between their XML and this contract; ListConfigNode's
        /// DataContract relies on both directions.
        /// </summary>
        public abstract T DataContract
        {
            set;
            get;
        }
    }

    /// <summary>
    /// A read-only list view over child elements named Name. Changes to the XML go through
    /// ClearAllNodes and AddNewNode, so that InternalList keeps matching it.
    /// </summary>
    public abstract class ListConfigNode<T> : IReadOnlyList<T> where T : ConfigNode
    {
        protected XPathNavigator m_node;
        protected string Name;

        protected List<T> InternalList = new List<T>();

        public ListConfigNode(XPathNavigator node, string name)
        {
            m_node = node;
            Name = name;

            XPathNodeIterator it = m_node.Select(name);
            while (it.MoveNext())
            {
                // T must have a public constructor taking an XPathNavigator; each item gets its
                // own clone, so advancing the iterator does not move it.
                T item = (T)Activator.CreateInstance(typeof(T), it.Current.Clone());
                InternalList.Add(item);
            }
        }

        #region IReadOnlyList<T> Members

        public T this[int index] => InternalList[index];

        public int Count => InternalList.Count;

        public System.Collections.Generic.IEnumerator<T> GetEnumerator()
        {
            return InternalList.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return InternalList.GetEnumerator();
        }
        #endregion

        protected void ClearAllNodes()
        {
            // Deletes each element from the XML before emptying the list.
            foreach (T v in InternalList)
            {
                v.Remove();
            }
            InternalList.Clear();
        }

        protected ConfigNode AddNewNode()
        {
            // The new empty element is appended last, so Name[last()] finds it; with two existing
            // items, for example, the third is wrapped and added.
            m_node.AppendChildElement(string.Empty, Name, string.Empty, string.Empty);
            XPathNodeIterator it = m_node.Select(Name + "[last()]");
            if (it.MoveNext())
            {
                T item = (T)Activator.CreateInstance(typeof(T), it.Current.Clone());
                InternalList.Add(item);

                return item;
            }
            return null;
        }

    };

    public abstract class ListConfigNode<T, TListContract, TContract> : ListConfigNode<T>
        where T : ConfigNode<TContract>
        where TListContract : List<TContract>, new()
        where TContract : BaseDataContract
    {
        protected ListConfigNode(XPathNavigator node, string name)
            : base(node, name)
        { }

        public virtual TListContract DataContract
        {
            get
            {
                // Builds a new list on each read; changes to it reach the XML only when the list
                // is assigned back.
                TListContract rtn = new TListContract();
                foreach (T item in InternalList)
                {
                    rtn.Add(item.DataContract);
                }
                return rtn;
            }
            set
            {
                // Assignment replaces every child node: existing nodes are deleted, then one is
                // appended per contract in order. A null value leaves the list empty.
                ClearAllNodes();
                if (value != null)
                {
                    foreach (TContract dc in value)
                    {
                        ConfigNode<TContract> item = AddNewNode() as ConfigNode<TContract>;
                        if (item != null)
                        {
                        item.DataContract = dc;
                        }
                    }
                }
            }
        }
    }
}
