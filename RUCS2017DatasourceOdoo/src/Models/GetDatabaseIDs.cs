/*
 * Sends execute_kw over XML-RPC with a nested string array as positional arguments, casting the
 * reply to an object array, so other reply shapes throw.
 */
using CookComputing.XmlRpc;
using System;

namespace RUCS2017DatasourceOdoo.Models
{
    [XmlRpcUrl("~/xmlrpc/2/object")]
    internal class GetDatabaseIDs : XmlRpcClientProtocol
    {
        [XmlRpcMethod("execute_kw")]
        public Object[] GetDatabases(string db, string uid, string password, string modelName, string methodName, string[][][] Params)
              => (Object[])Invoke(nameof(GetDatabases), new object[] { db, uid, password, modelName, methodName, Params });
    }
}
