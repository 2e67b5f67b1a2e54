/*
 * Holds one extra user property as a name, a mapped name, a value and a type string for WCF
 * transfer.
 */
using System;
using System.Runtime.Serialization;

namespace ADImportServiceLib.Data
{
    [DataContract]
    public class UserProperty
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string MappedName  { get; set; }

        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public string Type { get; set; }
    }
}
