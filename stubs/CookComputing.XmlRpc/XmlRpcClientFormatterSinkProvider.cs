// Stand-in for XML-RPC.NET (CookComputing.XmlRpc), which no package registry serves:
// the client formatter sink that sends Remoting proxy calls as XML-RPC methodCall posts.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Xml;

namespace CookComputing.XmlRpc {
    public class XmlRpcClientFormatterSinkProvider : IClientFormatterSinkProvider {
        public IClientChannelSinkProvider Next { get; set; }

        public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData) {
            return new XmlRpcClientFormatterSink(Next.CreateSink(channel, url, remoteChannelData));
        }
    }

    public class XmlRpcClientFormatterSink : IClientFormatterSink {
        public XmlRpcClientFormatterSink(IClientChannelSink next) { NextChannelSink = next; }

        public IClientChannelSink NextChannelSink { get; private set; }

        public IMessageSink NextSink { get { return null; } }

        public IDictionary Properties { get { return null; } }

        public IMessage SyncProcessMessage(IMessage msg) {
            IMethodCallMessage mcm = (IMethodCallMessage)msg;
            try {
                string name = XmlRpcValues.MethodName(mcm.MethodBase) ?? mcm.MethodName;
                Stream request = XmlRpcValues.Write(w => {
                    w.WriteStartElement("methodCall");
                    w.WriteElementString("methodName", name);
                    w.WriteStartElement("params");
                    foreach (object arg in mcm.Args) {
                        w.WriteStartElement("param");
                        XmlRpcValues.WriteValue(w, arg);
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    w.WriteEndElement();
                });
                TransportHeaders headers = new TransportHeaders();
                headers[CommonTransportKeys.RequestUri] = mcm.Uri;
                headers["Content-Type"] = "text/xml";
                ITransportHeaders responseHeaders;
                Stream responseStream;
                NextChannelSink.ProcessMessage(msg, headers, request, out responseHeaders, out responseStream);
                XmlDocument doc = new XmlDocument();
                using (responseStream) doc.Load(responseStream);
                XmlElement fault = (XmlElement)doc.SelectSingleNode("/methodResponse/fault/value");
                if (fault != null) {
                    Hashtable f = (Hashtable)XmlRpcValues.ReadValue(fault);
                    // A fault becomes a plain Exception holding only the faultString, and the
                    // faultCode is dropped, while XML-RPC.NET throws an XmlRpcFaultException
                    // carrying both.
                    return new ReturnMessage(new Exception((string)f["faultString"]), mcm);
                }
                Type returnType = ((MethodInfo)mcm.MethodBase).ReturnType;
                object ret = null;
                if (returnType != typeof(void)) {
                    ret = XmlRpcValues.ConvertTo(XmlRpcValues.ReadValue((XmlElement)doc.SelectSingleNode("/methodResponse/params/param/value")), returnType);
                }
                return new ReturnMessage(ret, null, 0, null, mcm);
            } catch (Exception ex) {
                return new ReturnMessage(ex, mcm);
            }
        }

        public IMessageCtrl AsyncProcessMessage(IMessage msg, IMessageSink replySink) {
            throw new NotSupportedException();
        }

        public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream) {
            throw new NotSupportedException();
        }

        public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream) {
            throw new NotSupportedException();
        }

        public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream) {
            throw new NotSupportedException();
        }

        public Stream GetRequestStream(IMessage msg, ITransportHeaders headers) {
            throw new NotSupportedException();
        }
    }
}
