using BravaLor.Datasources.DelphiComDll;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rus2015
{
    /// <summary>
    /// Reads the endpoints of a JSON contacts file: each top-level property is an endpoint holding
    /// an array of contact objects, read in portions.
    /// </summary>
    public class ContactsFileConnector : EndpointConnectorBase
    {
        private readonly JObject _file;
        private JArray _contacts;
        private int _position;

        public ContactsFileConnector(string FileName)
        {
            _file = JObject.Parse(File.ReadAllText(FileName));
        }

        public override IEnumerable<object> Endpoints()
        {
            return _file.Properties().Select(p => p.Name).ToList();
        }

        public override void InitializeEndpoint(object Endpoint)
        {
            fireLog(DatasourceLogLevel.Info, "Reading endpoint " + Endpoint);
            _contacts = (JArray)_file[(string)Endpoint];
            _position = 0;
        }

        public override IEnumerable<JToken> ReadNextDataFromEndpoint(int Portion)
        {
            List<JToken> portion = _contacts.Skip(_position).Take(Portion).ToList();
            _position += portion.Count;
            fireEndpointConnectorProgressInfo(_position, _contacts.Count);
            return portion;
        }

        public override bool IsFinishedReadingEndpoint()
        {
            return _position >= _contacts.Count;
        }
    }

    /// <summary>
    /// A datasource on the contacts file named by the setting "File": one record per phone number of
    /// a contact. The contact properties that hold phone numbers are detected on a sample.
    /// </summary>
    public class ContactsDatasource : SimpleEndpointConnectorDatasourceBase
    {
        private const int cSampleSize = 20;
        private string _fileName;
        private ContactsFileConnector _connector;
        private List<string> _phoneProperties;

        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            _fileName = (string)JObject.Parse(JsonDatasourceSettings ?? "{}")["File"];
            if (!File.Exists(_fileName))
            {
                throw new FileNotFoundException("Contacts file not found: " + _fileName);
            }
            _connector = new ContactsFileConnector(_fileName);
            _phoneProperties = null;
            InitializeConnector(_connector);
            return JsonDatasourceSettings;
        }

        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            // The sample is read on a connector of its own, so it reports no progress of the read.
            ContactsFileConnector sample = new ContactsFileConnector(_fileName);
            sample.InitializeEndpoint(Endpoints().First());
            _phoneProperties = PhoneProperties(sample.ReadNextDataFromEndpoint(cSampleSize));
            return new[]
            {
                new DatasourceField { Identifier = constIdentifier, FieldLabel = "Id", FieldType = DatasourceFieldType.Custom },
                new DatasourceField { Identifier = constDisplayName, FieldLabel = "Name", FieldType = DatasourceFieldType.Name },
                new DatasourceField { Identifier = constPhoneNumber, FieldLabel = "Phone", FieldType = DatasourceFieldType.PhoneNumber },
                new DatasourceField { Identifier = constPhoneLabel, FieldLabel = "Phone label", FieldType = DatasourceFieldType.Custom },
                new DatasourceField { Identifier = constType, FieldLabel = "Type", FieldType = DatasourceFieldType.Custom },
            };
        }

        protected override IEnumerable<object> ProcessEndpointData(IEnumerable<JToken> Data, object Endpoint)
        {
            // An export does not detect fields, so the phone properties come from its first portion.
            _phoneProperties = _phoneProperties ?? PhoneProperties(Data);
            List<object> records = new List<object>();
            foreach (JObject contact in Data)
            {
                foreach (string property in _phoneProperties.Where(p => !string.IsNullOrEmpty((string)contact[p])))
                {
                    records.Add(new Dictionary<string, string>
                    {
                        { constIdentifier, (string)contact["id"] },
                        { constDisplayName, (string)contact["name"] ?? "" },
                        { constPhoneNumber, (string)contact[property] },
                        { constPhoneLabel, property },
                        { constType, (string)Endpoint },
                    });
                }
            }
            return records;
        }

        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            return Endpoints();
        }

        protected override void DatasourcePrepareForPreview(int PreviewSize)
        {
        }

        private List<string> PhoneProperties(IEnumerable<JToken> Sample)
        {
            List<object> sample = Sample.Cast<object>().ToList();
            return sample.SelectMany(c => ((JObject)c).Properties().Select(p => p.Name)).Distinct()
                .Where(p => TestPropertyAsPhoneNumberField(p, sample)).ToList();
        }
    }

    /// <summary>
    /// The COM class a Delphi program creates for the contacts datasource.
    /// </summary>
    public class ContactsDelphiComDll : ConvertIDatasourceToDelphiComDll
    {
        public ContactsDelphiComDll() : base(new ContactsDatasource())
        {
        }
    }
}
