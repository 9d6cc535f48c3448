/*
 * Adapts an IDatasource to the DatasourceDelphiComDll contract so its records come out as quoted
 * comma-separated text. SetSettings turns a "key=value,..." string into JSON in JsonSettings,
 * which ExportData, RequestData and Test pass to IDatasource.GetData. The returned field list
 * becomes a map from identifier to a one-letter type code, and each record is read as a JObject in
 * that map's order. The datasource's log and progress events are forwarded through the base
 * class's fireLog and fireProgress.
 */
using BravaLor.Datasources.DelphiComDll.Interface;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BravaLor.Datasources.DelphiComDll
{
    public class ConvertIDatasourceToDelphiComDll : DatasourceDelphiComDll
    {
        private IDatasource _datasource;

        /// <summary>
        /// Protected, so only a subclass supplies the datasource; the two subscriptions route its
        /// log and progress events to this object's OnLog and OnProgress listeners.
        /// </summary>
        protected ConvertIDatasourceToDelphiComDll(IDatasource Datasource)
        {
            _datasource = Datasource;
            
            _datasource.OnLog += datasource_OnDatasourceLog;
            _datasource.OnProgressInfo += datasource_OnDatasourceProgressInfo;
        }

        private void datasource_OnDatasourceProgressInfo(object sender, RUS2015.Events.DatasourceProgressInfoEventArgs e)
        {
            // Events without a Progress value are dropped; a missing TotalRecords becomes -1, so
            // progress 40 of an unknown total is reported as (40, -1).
            if( e.Progress != null )
            {
                var Progress = e.Progress.Value;
                var Target = -1;

                if( e.TotalRecords != null )
                    Target = e.TotalRecords.Value;

                fireProgress(Progress, Target);
            }
        }

        private void datasource_OnDatasourceLog(object sender, RUS2015.Events.DatasourceLogEventArgs e)
        {
            fireLog( string.Format("{0}: {1}", e.Level, e.Message ) );
        }

        public override bool ExportData(string aFileName)
        {
            fireLog("ConvertIDatasourceToDelphiComDll ExportData");
            try
            {
                var result = new List<string>();
                // Asks for up to 1,000,000 records; the file gets one line of quoted identifiers,
                // then one line per record, with no type line.
                var datasourceResult = _datasource.GetData(new DatasourceGetDataRequest { JsonDatasourceSettings = this.JsonSettings, Reference = "ConvertIDatasourceToDelphiComDll_ExportData", Size = 1000000 });
                var mapDictionary = getFieldMap(datasourceResult.JsonDatasourceFields);

                result.Add(toCommaText(mapDictionary.Select(f => f.Key)));

                File.WriteAllLines(aFileName, result);

                // Values are read by identifier in the map's order, so columns line up with the
                // header; any exception from GetData on is logged and turns into false.
                var resultFile = datasourceResult.Data.Select(record => Newtonsoft.Json.Linq.JObject.FromObject(record)).Select(obj => this.toCommaText(mapDictionary.Select(f => obj[f.Key].ToString())));

                result.AddRange(resultFile);

                File.AppendAllLines(aFileName, resultFile);

                return true;

            }
            catch (Exception e)
            {
                fireLog("ConvertIDatasourceToDelphiComDll ExportData failed: " + e.Message);
                return false;
            }


        }

        public override string RequestData(int aCount)
        {
            fireLog("ConvertIDatasourceToDelphiComDll Test");
            try
            {
                var result = new List<string>();
                var datasourceResult = _datasource.GetData(new DatasourceGetDataRequest { JsonDatasourceSettings = this.JsonSettings, Reference = "ConvertIDatasourceToDelphiComDll_RequestData", Size = aCount });
                var mapDictionary = getFieldMap(datasourceResult.JsonDatasourceFields);

                result.Add(toCommaText(mapDictionary.Select(f => f.Key)));
                // The second header line holds the type codes, e.g. "C","S".
                result.Add(toCommaText(mapDictionary.Select(f => f.Value)));

                var resultFile = datasourceResult.Data.Select(record => Newtonsoft.Json.Linq.JObject.FromObject(record)).Select(obj => this.toCommaText(mapDictionary.Select(f => obj[f.Key].ToString())));

                result.AddRange(resultFile);

                // Each line is already comma text, so joining quotes it again: "a","b" and "C","S"
                // become """a"",""b""","""C"",""S""". A failure returns an empty string and logs
                // nothing.
                return toCommaText(result);

            }
            catch (Exception)
            {
                return "";
            }
        }

        public override void SetSettings(string aSettings)
        {
            // JsonSettings is null until this runs, and the other operations pass it to GetData as
            // is.
            this.JsonSettings = convertSettingsToJson(aSettings);
        }

        public override string Test()
        {
            fireLog("ConvertIDatasourceToDelphiComDll Test");

            try
            {
                // A one-record fetch is the check: an empty string means success, otherwise the
                // exception message is returned.
                _datasource.GetData(new DatasourceGetDataRequest { JsonDatasourceSettings = this.JsonSettings, Reference = "ConvertIDatasourceToDelphiComDll_Test", Size = 1 });
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private Dictionary<string, string> getFieldMap(string JsonDatasourceFields)
        {
            var fields = JsonConvert.DeserializeObject<IEnumerable<DatasourceField>>(JsonDatasourceFields);

            // A repeated identifier makes ToDictionary throw; PhoneNumber fields map to "S", every
            // other type to "C".
            return fields.ToDictionary(f => f.Identifier, f => f.FieldType == DatasourceFieldType.PhoneNumber ? "S" : "C");

        }

        private string toCommaText(IEnumerable<string> record)
        {

            var resultList = new List<string>();
            foreach (var item in record)
            {
                if (item != null)
                {
                    // Inner quotes are doubled, e.g. a"b gives "a""b"; null gives "" so the column
                    // count stays the same.
                    resultList.Add("\"" + item.Replace("\"", "\"\"") + "\"");
                }
                else
                    resultList.Add("\"\"");
            }

            return string.Join(",", resultList);
        }

        private string convertSettingsToJson(string DelphiComDllSettings)
        {
            // Expects "k1=v1,k2=v2". A pair without '=' makes Split('=')[1] throw, a repeated key
            // throws in ToDictionary, and a value keeps any further '='.
            var settings = DelphiComDllSettings.Split(',').ToDictionary(s => s.Split('=')[0], s => s.Split(new[] { '=' }, 2)[1]);

            // Values stay strings: "host=x,port=5" becomes {"host":"x","port":"5"}.
            return JsonConvert.SerializeObject(settings);
        }
    
    
    }
}
