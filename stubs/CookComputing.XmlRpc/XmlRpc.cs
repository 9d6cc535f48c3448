// Stand-in for the XML-RPC.NET client library (CookComputing.XmlRpc), which no package registry
// here serves. Only the members that RUCS2017DatasourceOdoo's Models call, written from those
// calls: real XML-RPC method calls sent by HTTP POST with HttpWebRequest.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    [AttributeUsage(AttributeTargets.Class)]
    public class XmlRpcUrlAttribute : Attribute
    {
        public XmlRpcUrlAttribute(string aUri)
        {
            Uri = aUri;
        }

        public string Uri { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string aMethod)
        {
            Method = aMethod;
        }

        public string Method { get; }
    }

    /// <summary>
    /// An XML-RPC struct: member names to values.
    /// </summary>
    public class XmlRpcStruct : Hashtable
    {
    }

    public class XmlRpcFaultException : Exception
    {
        public XmlRpcFaultException(int aFaultCode, string aFaultString)
            : base("Server returned a fault exception: [" + aFaultCode + "] " + aFaultString)
        {
            FaultCode = aFaultCode;
            FaultString = aFaultString;
        }

        public int FaultCode { get; }
        public string FaultString { get; }
    }

    /// <summary>
    /// Base of a proxy class: each proxy method names its remote method with XmlRpcMethod and
    /// passes its arguments to Invoke.
    /// </summary>
    public class XmlRpcClientProtocol
    {
        public XmlRpcClientProtocol()
        {
            Url = GetType().GetCustomAttribute<XmlRpcUrlAttribute>()?.Uri;
        }

        public string Url { get; set; }

        protected object Invoke(string MethodName, object[] Parameters)
        {
            MethodInfo _Method = GetType().GetMethod(MethodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            string _RemoteName = _Method.GetCustomAttribute<XmlRpcMethodAttribute>()?.Method ?? MethodName;

            XDocument _Call = new XDocument(new XElement("methodCall",
                new XElement("methodName", _RemoteName),
                new XElement("params", Parameters.Select(p => new XElement("param", ToValue(p))))));
            byte[] _Body = new UTF8Encoding(false).GetBytes(_Call.ToString(SaveOptions.DisableFormatting));

            HttpWebRequest _Request = (HttpWebRequest)WebRequest.Create(Url);
            _Request.Method = "POST";
            _Request.ContentType = "text/xml";
            _Request.ContentLength = _Body.Length;
            using (Stream _Stream = _Request.GetRequestStream())
            {
                _Stream.Write(_Body, 0, _Body.Length);
            }

            XDocument _Response;
            using (HttpWebResponse _HttpResponse = (HttpWebResponse)_Request.GetResponse())
            using (Stream _Stream = _HttpResponse.GetResponseStream())
            {
                _Response = XDocument.Load(_Stream);
            }

            XElement _Fault = _Response.Root.Element("fault");
            if (_Fault != null)
            {
                XmlRpcStruct _FaultStruct = (XmlRpcStruct)FromValue(_Fault.Element("value"));
                throw new XmlRpcFaultException(Convert.ToInt32(_FaultStruct["faultCode"]), Convert.ToString(_FaultStruct["faultString"]));
            }
            object _Result = FromValue(_Response.Root.Element("params").Element("param").Element("value"));
            return ToType(_Result, _Method.ReturnType);
        }

        /// <summary>
        /// Only arrays are converted to the declared return type in this stub, and any other result
        /// comes back as parsed with no type check, unlike XML-RPC.NET, which checks the response
        /// against the method's return type and throws on a mismatch.
        /// </summary>
        private static object ToType(object aValue, Type aType)
        {
            if (aType.IsArray && aValue is object[] _Items)
            {
                Array _Typed = Array.CreateInstance(aType.GetElementType(), _Items.Length);
                for (int i = 0; i < _Items.Length; i++)
                {
                    _Typed.SetValue(ToType(_Items[i], aType.GetElementType()), i);
                }
                return _Typed;
            }
            return aValue;
        }

        /// <summary>
        /// A DateTime has no case here and falls to default, so this stub sends it as a struct of
        /// its properties, unlike XML-RPC.NET, which sends a dateTime.iso8601 value.
        /// </summary>
        private static XElement ToValue(object aValue)
        {
            switch (aValue)
            {
                case null:
                    return new XElement("value", new XElement("nil"));
                case string _String:
                    return new XElement("value", new XElement("string", _String));
                case int _Int:
                    return new XElement("value", new XElement("int", _Int));
                case bool _Bool:
                    return new XElement("value", new XElement("boolean", _Bool ? "1" : "0"));
                case double _Double:
                    return new XElement("value", new XElement("double", _Double.ToString("R", CultureInfo.InvariantCulture)));
                case IDictionary _Dictionary:
                    return new XElement("value", new XElement("struct", _Dictionary.Keys.Cast<object>().Select(k =>
                        new XElement("member", new XElement("name", k.ToString()), ToValue(_Dictionary[k])))));
                case IEnumerable _Items:
                    return new XElement("value", new XElement("array", new XElement("data", _Items.Cast<object>().Select(ToValue))));
                default:
                    // Any other object, such as an anonymous keyword object, is sent as a struct of
                    // its public properties.
                    return new XElement("value", new XElement("struct", aValue.GetType().GetProperties().Select(p =>
                        new XElement("member", new XElement("name", p.Name), ToValue(p.GetValue(aValue))))));
            }
        }

        private static object FromValue(XElement aValue)
        {
            XElement _Typed = aValue.Elements().FirstOrDefault();
            if (_Typed == null)
            {
                return aValue.Value;
            }
            switch (_Typed.Name.LocalName)
            {
                case "int":
                case "i4":
                    return int.Parse(_Typed.Value, CultureInfo.InvariantCulture);
                case "boolean":
                    return _Typed.Value.Trim() == "1";
                case "double":
                    return double.Parse(_Typed.Value, CultureInfo.InvariantCulture);
                case "nil":
                    return null;
                case "array":
                    return _Typed.Element("data").Elements("value").Select(FromValue).ToArray();
                case "struct":
                    XmlRpcStruct _Struct = new XmlRpcStruct();
                    foreach (XElement _Member in _Typed.Elements("member"))
                    {
                        _Struct[_Member.Element("name").Value] = FromValue(_Member.Element("value"));
                    }
                    return _Struct;
                // dateTime.iso8601 and base64 values come back as plain strings in this stub,
                // unlike XML-RPC.NET, which gives DateTime and byte[].
                default:
                    return _Typed.Value;
            }
        }
    }
}
