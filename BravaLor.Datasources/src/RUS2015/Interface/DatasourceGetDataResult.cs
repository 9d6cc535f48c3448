using System;
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015.Interface
{
    /// <summary>
    /// Result of a data read, returning the settings and detected fields as JSON.
    /// </summary>
    public class DatasourceGetDataResult
    {
        //Contains all the configuration, a simple way to pass it onto the other methods, without having to change the interface every time.
        public string JsonDatasourceSettings { get; set; }

        public string JsonDatasourceFields { get; set; }

        public IEnumerable<Object> Data { get; set; }

        /// <summary>
        /// -1 means the total is not known.
        /// </summary>
        private int totalrecords = -1;
        public int TotalRecords
        {
            get { return this.totalrecords; }
            set { this.totalrecords = value; }
        }
    }
}
