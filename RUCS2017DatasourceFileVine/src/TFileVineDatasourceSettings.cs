namespace RUCS2017DatasourceFileVine
{
	using BravaLor.Datasource2;

	/// <summary>
	/// Settings for a FileVine datasource.
	/// </summary>
	public class TFileVineDatasourceSettings
	{
		// Optional: A domain of the current FileVine instance which can be United States, Canada or Custom
		public string Domain { get; set; }

		// Optional: 
		// The name of the FileVine company for the domain
		// if custom domain is selected use 
		// https://{CompanyName}.filevineapp.com
		// https://{CompanyName}.api.filevineapp.com
		public string CompanyName { get; set; }

		// The ApiKey.
		public string ApiKey { get; set; }

		// The ApiSecret.
		public string ApiSecret { get; set; }
	}
}
