// Stand-in for XML-RPC.NET (CookComputing.XmlRpc), which no package registry serves:
// only the members this product calls.
using System;
using System.Collections;

namespace CookComputing.XmlRpc {
    public class XmlRpcStruct : Hashtable {
        public override ICollection Keys {
            get { return new ArrayList(base.Keys); }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute {
        public XmlRpcMethodAttribute(string method) { Method = method; }
        public string Method { get; private set; }
    }
}
