// Stand-in for XML-RPC.NET (CookComputing.XmlRpc), which no package registry serves:
// the XML-RPC value writer/reader shared by the two formatter sinks.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace CookComputing.XmlRpc {
    internal static class XmlRpcValues {
        public static MethodInfo FindMethod(Type type, string name) {
            foreach (Type t in new[] { type }.Concat(type.GetInterfaces())) {
                foreach (MethodInfo m in t.GetMethods()) {
                    if (MethodName(m) == name) return m;
                }
            }
            return null;
        }

        public static string MethodName(MethodBase m) {
            XmlRpcMethodAttribute attr = (XmlRpcMethodAttribute)Attribute.GetCustomAttribute(m, typeof(XmlRpcMethodAttribute));
            return attr != null ? attr.Method : null;
        }

        public static MemoryStream Write(Action<XmlWriter> body) {
            MemoryStream ms = new MemoryStream();
            using (XmlWriter w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) })) {
                body(w);
            }
            ms.Position = 0;
            return ms;
        }

        public static void WriteValue(XmlWriter w, object v) {
            w.WriteStartElement("value");
            if (v == null) {
                w.WriteStartElement("nil");
                w.WriteEndElement();
            } else if (v is string) {
                w.WriteElementString("string", (string)v);
            } else if (v is bool) {
                w.WriteElementString("boolean", (bool)v ? "1" : "0");
            } else if (v is int || v is uint || v is Enum) {
                w.WriteElementString("i4", unchecked((int)Convert.ToInt64(v)).ToString(CultureInfo.InvariantCulture));
            } else if (v is long) {
                w.WriteElementString("i8", ((long)v).ToString(CultureInfo.InvariantCulture));
            } else if (v is double || v is float) {
                w.WriteElementString("double", Convert.ToDouble(v).ToString("R", CultureInfo.InvariantCulture));
            } else if (v is Hashtable) {
                w.WriteStartElement("struct");
                foreach (DictionaryEntry e in (Hashtable)v) {
                    w.WriteStartElement("member");
                    w.WriteElementString("name", e.Key.ToString());
                    WriteValue(w, e.Value);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            } else if (v is Array) {
                w.WriteStartElement("array");
                w.WriteStartElement("data");
                foreach (object item in (Array)v) WriteValue(w, item);
                w.WriteEndElement();
                w.WriteEndElement();
            } else {
                // A DateTime throws here, and a byte[] goes the Array way, where each byte item
                // throws, while XML-RPC.NET writes these as dateTime.iso8601 and base64.
                throw new NotSupportedException("No XML-RPC type for " + v.GetType());
            }
            w.WriteEndElement();
        }

        public static object ReadValue(XmlElement value) {
            XmlElement e = null;
            foreach (XmlNode n in value.ChildNodes) {
                if (n is XmlElement) { e = (XmlElement)n; break; }
            }
            if (e == null) return value.InnerText;
            string text = e.InnerText;
            switch (e.Name) {
                case "i4":
                case "int": return int.Parse(text.Trim(), CultureInfo.InvariantCulture);
                case "i8": return long.Parse(text.Trim(), CultureInfo.InvariantCulture);
                case "boolean": return text.Trim() == "1";
                case "string": return text;
                case "double": return double.Parse(text.Trim(), CultureInfo.InvariantCulture);
                case "nil": return null;
                case "array":
                    XmlNodeList items = e.SelectNodes("data/value");
                    object[] array = new object[items.Count];
                    for (int i = 0; i < array.Length; i++) array[i] = ReadValue((XmlElement)items[i]);
                    return array;
                case "struct":
                    XmlRpcStruct s = new XmlRpcStruct();
                    foreach (XmlElement m in e.SelectNodes("member")) s[m["name"].InnerText] = ReadValue(m["value"]);
                    return s;
                // dateTime.iso8601 and base64 values throw here, though XML-RPC.NET reads them.
                default: throw new NotSupportedException("XML-RPC type " + e.Name + " is not supported");
            }
        }

        public static object ConvertTo(object v, Type type) {
            if (v == null || type.IsInstanceOfType(v)) return v;
            if (type.IsArray && v is object[]) {
                object[] items = (object[])v;
                Array array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(ConvertTo(items[i], type.GetElementType()), i);
                return array;
            }
            return Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
        }
    }
}
