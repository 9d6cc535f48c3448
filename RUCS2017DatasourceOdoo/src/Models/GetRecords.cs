/*
 * Sends execute_kw with an array of record ids and a keyword-argument object, casting the reply to
 * an array of structs, so any other reply shape throws.
 */
using CookComputing.XmlRpc;

namespace RUCS2017DatasourceOdoo.Models
{
    [XmlRpcUrl("~/xmlrpc/2/object")]
    internal class GetRecords : XmlRpcClientProtocol
    {
        [XmlRpcMethod("execute_kw")]
        public XmlRpcStruct[] GetRecord
          (string db, string uid, string password, string modelName, string methodName, int[] databaseIDs, object Params)
          => (XmlRpcStruct[])Invoke(nameof(GetRecord), new object[] { db, uid, password, modelName, methodName, databaseIDs, Params });
    }
}
