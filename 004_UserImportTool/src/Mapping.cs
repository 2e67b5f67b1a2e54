using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace UserImportTool
{
    /// <summary>
    /// A saved map: its name, whether it is for directory-only imports, and its entries.
    /// </summary>
    public class Mapping
    {
        public Mapping()
        {
            MappingData = new List<MappingDataUIObject>();
        }

        public string Name { get; set; }

        public bool IsAdOnly { get; set; }

        public List<MappingDataUIObject> MappingData { get; set; }

        /// <summary>
        /// Keeps the given list itself, so entries added to it later belong to the map.
        /// </summary>
        public void Add(string name, List<MappingDataUIObject> mappingData)
        {
            Name = name;
            MappingData = mappingData;
        }
    }

    /// <summary>
    /// A property in the mapping lists: a file column (with its Key) or a server property (with
    /// the column mapped to it).
    /// </summary>
    public class MappingDataUIObject : INotifyPropertyChanged
    {
        private string _mappedName;
        private int? _mappedKey;
        private bool _hasUserProperty;

        public event PropertyChangedEventHandler PropertyChanged = (s, e) => { };

        /// <summary>
        /// Column index of a file property.
        /// </summary>
        public int? Key { get; set; }

        /// <summary>
        /// The server's name: an attribute or a cmdlet parameter.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The name shown, which default mapping matches with the file's headers.
        /// </summary>
        public string Description { get; set; }

        public string Type { get; set; }

        public bool IsTop { get; set; }

        public string MappedName
        {
            get { return _mappedName; }
            set { _mappedName = value; PropertyChanged(this, new PropertyChangedEventArgs("MappedName")); }
        }

        /// <summary>
        /// Column index of the file property mapped to this server property.
        /// </summary>
        public int? MappedKey
        {
            get { return _mappedKey; }
            set { _mappedKey = value; PropertyChanged(this, new PropertyChangedEventArgs("MappedKey")); }
        }

        public bool HasUserProperty
        {
            get { return _hasUserProperty; }
            set { _hasUserProperty = value; PropertyChanged(this, new PropertyChangedEventArgs("HasUserProperty")); }
        }
    }

    public class ApplyMappingEventArgs : EventArgs
    {
        public Mapping Mapping { get; set; }
    }
}
