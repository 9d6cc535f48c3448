/*
 * Calls start at a fixed absolute URL with no arguments and casts the reply to a struct.
 */
using CookComputing.XmlRpc;

namespace RUCS2017DatasourceOdoo.Models
{

    [XmlRpcUrl("https://demo.odoo.com/start")]
    internal class GetDemoAccount : XmlRpcClientProtocol
    {
        [XmlRpcMethod("start")]
        public XmlRpcStruct GetAccount()
          => (XmlRpcStruct)Invoke(nameof(GetAccount), new object[] { });
    }
}
