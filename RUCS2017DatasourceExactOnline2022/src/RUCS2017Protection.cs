using System;
using System.Security.Cryptography;
using System.Text;
using BravaLor.Datasource2;

namespace RUCS2017
{
    /// <summary>
    /// Encrypts values kept in the registry with DPAPI for the account that runs the import, the
    /// password serving as extra entropy, and stores them as Base64.
    /// </summary>
    public static class RUCS2017Protection
    {
        public static string EncryptRegistry(string aValue, string aPassword)
        {
            byte[] _ProtectedData = ProtectedData.Protect(Encoding.Unicode.GetBytes(aValue), Encoding.Unicode.GetBytes(aPassword), DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(_ProtectedData);
        }

        public static string UnencryptRegistry(string aValue, string aPassword)
        {
            byte[] _Data = TDatasourceSupport.UnprotectToken(Convert.FromBase64String(aValue), Encoding.Unicode.GetBytes(aPassword));
            return Encoding.Unicode.GetString(_Data);
        }
    }
}
