using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using UserImportTool.Controls;

namespace UserImportTool
{
    /// <summary>
    /// One user ready to create: a row of the file with a value for each server property.
    /// </summary>
    public class UserDataUIObject : INotifyPropertyChanged
    {
        private string _userDecription;
        private Brush _textColor = Brushes.Black;
        private bool _userImport = true;

        public UserDataUIObject()
        {
            Atrributes = new ObservableCollection<AttributeUIObject>();
        }

        public event PropertyChangedEventHandler PropertyChanged = (s, e) => { };

        public ObservableCollection<AttributeUIObject> Atrributes { get; private set; }

        /// <summary>
        /// The control that shows this user, set by the control itself.
        /// </summary>
        public ReadyToCreateUserControl UIControlReference { get; set; }

        public string UserDecription
        {
            get { return _userDecription; }
            set { _userDecription = value; PropertyChanged(this, new PropertyChangedEventArgs("UserDecription")); }
        }

        /// <summary>
        /// Red once the user could not be imported.
        /// </summary>
        public Brush TextColor
        {
            get { return _textColor; }
            set { _textColor = value; PropertyChanged(this, new PropertyChangedEventArgs("TextColor")); }
        }

        /// <summary>
        /// Whether the user is checked for import.
        /// </summary>
        public bool UserImport
        {
            get { return _userImport; }
            set { _userImport = value; PropertyChanged(this, new PropertyChangedEventArgs("UserImport")); }
        }

        /// <summary>
        /// The attributes by their shown name; the first of a repeated name wins.
        /// </summary>
        public Dictionary<string, AttributeUIObject> GetAttributesDictionary()
        {
            return Atrributes.Where(a => a.Description != null).GroupBy(a => a.Description).ToDictionary(g => g.Key, g => g.First());
        }
    }

    public class AttributeUIObject : INotifyPropertyChanged
    {
        private string _attribueValue;

        public AttributeUIObject(UserDataUIObject parent)
        {
            Parent = parent;
        }

        public event PropertyChangedEventHandler PropertyChanged = (s, e) => { };

        public UserDataUIObject Parent { get; private set; }

        public string CommandParameterName { get; set; }

        public string Description { get; set; }

        public string Type { get; set; }

        public string AttribueValue
        {
            get { return _attribueValue; }
            set { _attribueValue = value; PropertyChanged(this, new PropertyChangedEventArgs("AttribueValue")); }
        }
    }
}
