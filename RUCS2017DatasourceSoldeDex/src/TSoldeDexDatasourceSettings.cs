/*
 * Carries a user name and password as settable strings.
 */
namespace RUCS2017DatasourceSoldeDex
{
    public class TSoldeDexDatasourceSettings
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Both properties stay null until assigned.
        /// </summary>
        public TSoldeDexDatasourceSettings()
        {
        }
    }
}
