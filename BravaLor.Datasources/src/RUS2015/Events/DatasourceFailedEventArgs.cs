/*
 * Event data for a failure, adding raw error text, a message meant for users and help text.
 */
namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceFailedEventArgs : DatasourceEventArgs
    {
        public string Error { get; set; }
        public string UserFriendlyMessage { get; set; }
        public string HelpInfo { get; set; }
    }
}
