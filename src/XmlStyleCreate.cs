/*
 * Detects the XML layout of a document and returns the matching style, or null. PdrDB__1.0 data
 * selects version 1; otherwise an Asset root in the empty namespace selects version 2. The
 * caller's namespace manager keeps these bindings.
 */
using System.Xml;

namespace IxmeZo.Seltaro.QtCreator
{
    public static class XmlStyleCreate
    {
        public static XmlStyle GetStyle(XmlElement xmlRoot, XmlNamespaceManager nsMgr)
        {
            const string v1Key    = "/ns:XML/ns:Data";
            const string v2Key    = "/ns:Asset";

            nsMgr.AddNamespace("ns", "PdrDB__1.0");

            if (xmlRoot.SelectNodes(v1Key, nsMgr).Count > 0)
            {
                return new XmlStyleV1();
            }
            nsMgr.RemoveNamespace("ns", "PdrDB__1.0");

            nsMgr.AddNamespace("ns", "");
            if (xmlRoot.SelectNodes(v2Key, nsMgr).Count > 0)
            {
                nsMgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                return new XmlStyleV2();
            }

            return null;
        }
    }
}
