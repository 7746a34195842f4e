// Stand-in for XML-RPC.NET (CookComputing.XmlRpc), which no package registry serves:
// the server formatter sink that answers XML-RPC methodCall posts on a Remoting HttpChannel.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Xml;

namespace CookComputing.XmlRpc {
    public class XmlRpcServerFormatterSinkProvider : IServerFormatterSinkProvider {
        public IServerChannelSinkProvider Next { get; set; }

        public void GetChannelData(IChannelDataStore channelData) { }

        public IServerChannelSink CreateSink(IChannelReceiver channel) {
            return new XmlRpcServerFormatterSink(Next == null ? null : Next.CreateSink(channel));
        }
    }

    public class XmlRpcServerFormatterSink : IServerChannelSink {
        public XmlRpcServerFormatterSink(IServerChannelSink next) { NextChannelSink = next; }

        public IServerChannelSink NextChannelSink { get; private set; }

        public IDictionary Properties { get { return null; } }

        public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream,
                                               out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream) {
            CallContext.SetData("ClientIP", requestHeaders[CommonTransportKeys.IPAddress]);
            Exception error = null;
            MemoryStream body = null;
            try {
                string uri = (string)requestHeaders[CommonTransportKeys.RequestUri];
                Type type = RemotingServices.GetServerTypeForUri(uri);
                XmlDocument doc = new XmlDocument();
                doc.Load(requestStream);
                string name = doc.SelectSingleNode("/methodCall/methodName").InnerText.Trim();
                MethodInfo method = type == null ? null : XmlRpcValues.FindMethod(type, name);
                if (method == null) throw new MissingMethodException("No XML-RPC method " + name + " at " + uri);
                ParameterInfo[] ps = method.GetParameters();
                XmlNodeList values = doc.SelectNodes("/methodCall/params/param/value");
                if (values.Count != ps.Length) throw new ArgumentException(name + " takes " + ps.Length + " parameters, got " + values.Count);
                Type[] signature = new Type[ps.Length];
                object[] args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++) {
                    signature[i] = ps[i].ParameterType;
                    args[i] = XmlRpcValues.ConvertTo(XmlRpcValues.ReadValue((XmlElement)values[i]), signature[i]);
                }
                MethodCall call = new MethodCall(new Header[] {
                    new Header("__Uri", uri),
                    new Header("__MethodName", method.Name),
                    new Header("__MethodSignature", signature),
                    new Header("__TypeName", type.AssemblyQualifiedName),
                    new Header("__Args", args)
                });
                sinkStack.Push(this, null);
                IMessage ret;
                ITransportHeaders retHeaders;
                Stream retStream;
                NextChannelSink.ProcessMessage(sinkStack, call, requestHeaders, null, out ret, out retHeaders, out retStream);
                sinkStack.Pop(this);
                IMethodReturnMessage mrm = (IMethodReturnMessage)ret;
                error = mrm.Exception;
                if (error == null) {
                    object value = method.ReturnType == typeof(void) ? "" : mrm.ReturnValue;
                    body = XmlRpcValues.Write(w => {
                        w.WriteStartElement("methodResponse");
                        w.WriteStartElement("params");
                        w.WriteStartElement("param");
                        XmlRpcValues.WriteValue(w, value);
                        w.WriteEndElement();
                        w.WriteEndElement();
                        w.WriteEndElement();
                    });
                }
            } catch (Exception ex) {
                error = ex;
            }
            if (error != null) {
                XmlRpcStruct fault = new XmlRpcStruct();
                // Every fault is sent with code 1 and the exception's message, while XML-RPC.NET
                // takes the code and string from an XmlRpcFaultException that the method throws.
                fault["faultCode"] = 1;
                fault["faultString"] = error.Message;
                body = XmlRpcValues.Write(w => {
                    w.WriteStartElement("methodResponse");
                    w.WriteStartElement("fault");
                    XmlRpcValues.WriteValue(w, fault);
                    w.WriteEndElement();
                    w.WriteEndElement();
                });
            }
            responseMsg = null;
            responseHeaders = new TransportHeaders();
            responseHeaders["Content-Type"] = "text/xml";
            responseStream = body;
            return ServerProcessing.Complete;
        }

        public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream) {
            throw new NotSupportedException();
        }

        public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers) {
            return null;
        }
    }
}
