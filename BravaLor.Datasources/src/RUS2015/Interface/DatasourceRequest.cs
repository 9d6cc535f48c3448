namespace BravaLor.Datasources.RUS2015.Interface
{
    public class DatasourceRequest
    {
        //Contains all the configuration, a simple way to pass it onto the other methods, without having to change the interface every time.
        public string JsonDatasourceSettings { get; set; }

        public string Reference { get; set; }
    }
}
