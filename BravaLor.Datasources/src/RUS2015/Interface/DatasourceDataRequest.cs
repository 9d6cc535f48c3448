/*
 * Request that extends DatasourceRequest with the fields to read and a RequestSize that defaults
 * to 100.
 */
using BravaLor.Datasources.RUS2015.Support;
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015.Interface
{
    public class DatasourceDataRequest : DatasourceRequest
    {
        public IEnumerable<DatasourceField> Fields { get; set; }

        /// <summary>
        /// The default of 100 holds until a caller sets a value; the setter stores whatever integer
        /// it is given.
        /// </summary>
        private int requestSize = 100;
        public int RequestSize
        {
            get { return this.requestSize; }
            set { this.requestSize = value; }
        }
    }
}
