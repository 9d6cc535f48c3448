using CookComputing.XmlRpc;

namespace RUCS2017DatasourceOdoo.Models
{
    [XmlRpcUrl("~/xmlrpc/2/object")]
    internal class OdooSearchRead : XmlRpcClientProtocol
    {
        /// <summary>
        /// The domain is passed positionally and keywordArguments as the keyword struct. The reply
        /// must be an array of structs, or the cast throws.
        /// </summary>
        [XmlRpcMethod("execute_kw")]
        public XmlRpcStruct[] GetRecords
          (string db, string uid, string password, string modelName, string methodName, string[][][] domain, object keywordArguments)
          => (XmlRpcStruct[])Invoke(nameof(GetRecords), new object[] { db, uid, password, modelName, methodName, domain, keywordArguments });
    }
}
