/*
 * Wraps an XML configuration node that holds Trustee child elements, and keeps the list's
 * allow/deny type and a verified flag as attributes on the node itself. Trustees are read, added,
 * matched and removed by XPath navigation over the node's children. Matching pairs a
 * case-insensitive name with the trustee type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Collections;


namespace Obnevio.WebAccessMobileConfig.Configurations
 {
     public class TrusteeList : ConfigNode
     {
         public TrusteeList(XPathNavigator node) : base(node) { }
         public TrusteeList() { }

         public ListType ListType
         {
             get
             {
                 // A missing attribute falls back to Deny; a value that is not an exact enum name
                 // makes Enum.Parse throw.
                 return (ListType)Enum.Parse(typeof(ListType), this.GetAttribute("ListType", ListType.Deny.ToString()));
             }
             set
             {
                 this.SetAttribute("ListType", value.ToString());
             }
         }

         public bool Verified
         {
             get
             {
                 return Boolean.Parse(this.GetAttribute("Verified", "false"));
             }
             set
             {
                 this.SetAttribute("Verified", value.ToString());
             }
         }

         /// <summary>
         /// Runs lazily, and each Trustee gets its own clone of the iterator's current navigator,
         /// so it stays valid as the iteration moves on.
         /// </summary>
         public IEnumerable<Trustee> GetTrustees()
         {
             XPathNodeIterator nodes = m_node.SelectChildren("Trustee", "");
             while (nodes.MoveNext())
             {
                 yield return new Trustee(nodes.Current.Clone());
             }
         }
         public Trustee AddTrustee(string trusteeName, TrusteeType type)
         {
             // The placeholder element is appended before the scan, so MoveToChild always finds a
             // first Trustee and the sibling walk ends on the appended element.
             m_node.AppendChildElement("", "Trustee", "", "");
             XPathNavigator curr = m_node.Clone();
             curr.MoveToChild("Trustee", "");

             bool exists = false;
             Trustee exist = null;
             do
             {
                 Trustee child = new Trustee(curr);
                 if (child.TrusteeName.Equals(trusteeName, StringComparison.InvariantCultureIgnoreCase)
                     && child.TrusteeType == type)
                 {
                     exists = true;
                     // Cloned because curr keeps moving to the last sibling.
                     exist = new Trustee(curr.Clone());
                 }
             } while (curr.MoveToNext());

             if (exists)
             {
                 // curr now sits on the placeholder, which is discarded so the existing matching
                 // trustee is returned instead of a duplicate.
                 curr.DeleteSelf();
             }
             else
             {
                 exist = new Trustee(curr);
                 exist.TrusteeName = trusteeName;
                 exist.TrusteeType = type;
             }
             return exist;
         }

         public void RemoveTrustee(string trusteeName)
         {
             // Only the first element whose TrusteeName attribute equals the XmlConvert.EncodeName
             // form of the name is removed; no match leaves the list unchanged.
             XPathNodeIterator iter = m_node.Select(string.Format("./Trustee[@TrusteeName=\"{0}\"]", System.Xml.XmlConvert.EncodeName(trusteeName)));
             if (iter.MoveNext())
             {
                 iter.Current.DeleteSelf();
             }
         }

         public void RemoveTrusteeAt(int index)
         {
             // XPath positions start at 1, so index 0 selects the first Trustee; an out-of-range
             // index removes nothing.
             XPathNodeIterator iter = m_node.Select(string.Format("./Trustee[{0}]", index + 1));
             if (iter.MoveNext())
             {
                 iter.Current.DeleteSelf();
             }
         }

         public bool IsTrusteeInTheList(string trusteeName, TrusteeType type)
         {
             XPathNavigator curr = m_node.Clone();
             // Returns false when there are no Trustee children.
             if (curr.MoveToChild("Trustee", ""))
             {
                 do
                 {
                     Trustee child = new Trustee(curr);
                     if (child.TrusteeName.Equals(trusteeName, StringComparison.InvariantCultureIgnoreCase)
                         && child.TrusteeType == type)
                     {
                         return true;
                     }
                 } while (curr.MoveToNext());
                 return false;
             }
             return false;
         }
     }
}
