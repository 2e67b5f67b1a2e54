/*
 * Lets the user map the columns of a parsed CSV file onto server properties for AD or Exchange,
 * then turns each data row into a user object. UpdateProperties loads the header row, the standard
 * server properties and the extra (advanced) ones, sorts the extras so configured top properties
 * come first, and auto-maps matching names. Drag and drop, the Map button, the Add button and
 * saved mappings applied through ApplyMapping then change the mapping. Each mapping lives on its
 * MappingDataUIObject entry as MappedName and MappedKey, the CSV column index.
 * GetCurrenuUserObjects reads those back, so it must follow an UpdateProperties call that had a
 * non-empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections;

namespace UserImportTool.Controls
{
    /// <summary>
    /// Interaction logic for MapPropertiesControl.xaml
    /// </summary>
    public partial class MapPropertiesControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Screen position of the last left-button press on the user list; the mouse-move handler
        /// measures the drag distance from it.
        /// </summary>
        private Point startPoint;
        private Window _parentWindow;

        private bool _adMode = false;
        /// <summary>
        /// Set only by UpdateProperties when it gets at least one row; MapFieldsbyDefault and
        /// GetCurrenuUserObjects read the rows and header from it.
        /// </summary>
        private ParsedResult _parsedResult;
        /// <summary>
        /// The server-list entry under the last mouse-up, or null when the click missed every item;
        /// the context-menu Clear and Remove handlers act on it.
        /// </summary>
        private MappingDataUIObject _contextMenuActiveItem = null;
        /// <summary>
        /// Top-property names for AD mode and Exchange mode, split from ';'-separated settings;
        /// SortProperties picks one array by _adMode.
        /// </summary>
        private string[] _adProperties;
        private string[] _exchangeProperties;

        /// <summary>
        /// Both events start with an empty handler, so raising them with no subscribers never
        /// throws NullReferenceException.
        /// </summary>
        public event EventHandler<ApplyMappingEventArgs> ApplyButtonPressed = (d, e) => {};
        public event EventHandler<EventArgs> MappingChanged = (d, e) => { };

        /// <summary>
        /// Maps each standard server property's Name to its Type; ApplyMapping uses it to recognise
        /// entries and to fill in types.
        /// </summary>
        private Dictionary<string, string> _defaultPropertiesName = new Dictionary<string, string>();

        /// <summary>
        /// The first three collections stay bound to the lists and combo set up in the constructor,
        /// so they are mostly cleared and refilled in place rather than replaced.
        /// </summary>
        private ObservableCollection<MappingDataUIObject> _userProperties = new ObservableCollection<MappingDataUIObject>();
        private ObservableCollection<MappingDataUIObject> _serverProperties = new ObservableCollection<MappingDataUIObject>();
        private ObservableCollection<MappingDataUIObject> _serverAdvancedProperties = new ObservableCollection<MappingDataUIObject>();
        /// <summary>
        /// Advanced properties moved to the server list by the Add button; ApplyMapping returns
        /// them to _serverAdvancedProperties and empties this list.
        /// </summary>
        private ObservableCollection<MappingDataUIObject> _backupProperties = new ObservableCollection<MappingDataUIObject>();

        /// <summary>
        /// Set when a saved mapping is applied from the saved-maps window.
        /// </summary>
        public Mapping CurrentMapping { get; set; }

        public MapPropertiesControl()
        {
            InitializeComponent();

            try
            {
                // If reading or splitting the settings throws, the error is logged and the arrays
                // keep whatever they held, null on first construction.
                _adProperties = Properties.AppSettings.Default.TopAdProperties.Split(';');
                _exchangeProperties = Properties.AppSettings.Default.TopExProperties.Split(';');
            }
            catch (Exception e)
            {
                Logger.Log.Error(e);
            }

            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                // A NaN width and height means Auto in WPF, so at run time the control sizes to
                // its content and container instead of its design size.
                Width = double.NaN;
                Height = double.NaN;
            }

            UserPropertiesList.ItemsSource = _userProperties;
            ServerPropertiesList.ItemsSource = _serverProperties;

            // The combo starts bound to the full advanced list; a search swaps in a filtered copy,
            // and ClearFilter swaps this one back.
            cbNewProperty.ItemsSource = _serverAdvancedProperties;
            cbNewProperty.DisplayMemberPath = "Description";
            cbNewProperty.SelectedIndex = 0;
        }

        private void Updated()
        {
            EventArgs args = new EventArgs();
            // Reports any change to the mapping to listeners.
            MappingChanged(this, args);
        }

        /// <summary>
        /// Returns the non-top advanced properties sorted by Description, with the top ones in
        /// front, also sorted. Because the parameter is ref, the caller's variable is replaced by
        /// the returned collection, so a caller may ignore the return value. Items whose
        /// Description is in the mode's top list get IsTop set to true.
        /// </summary>
        private ObservableCollection<MappingDataUIObject> SortProperties(ref ObservableCollection<MappingDataUIObject> serverAdvancedProperties)
        {
            ObservableCollection<MappingDataUIObject> result = new ObservableCollection<MappingDataUIObject>();
            string[] props = _adMode ? _adProperties : _exchangeProperties;
            //Find properies used in server
            foreach (MappingDataUIObject prop in serverAdvancedProperties)
            {
                // This match is case-sensitive, unlike the duplicate check below, which ignores
                // case.
                if (props.Contains(prop.Description))
                {
                    if (result.Any(item => item.Description.Equals(prop.Description, StringComparison.InvariantCultureIgnoreCase)) == false)
                    {
                        prop.IsTop = true;
                        result.Add(prop);
                    }
                }
            }

            if (_adMode)
            {
                //Additional Top Properties
                IEnumerable<string> additionalProperties =
                    Properties.AppSettings.Default.AdditionalAdProperties.Split(';').Where(item => string.IsNullOrEmpty(item) == false).Select(item => item.Trim());

                // Each extra AD top name becomes a new entry whose Name and Description are both
                // the trimmed setting; empty parts of the split are dropped.
                foreach (string prop in additionalProperties)
                {
                    var attribute = new MappingDataUIObject()
                    {
                        IsTop = true,
                        Description = prop,
                        Name = prop
                    };

                    // The duplicate check ignores case, as the one for the configured tops does.
                    if (result.Any(item => item.Description.Equals(prop, StringComparison.InvariantCultureIgnoreCase)) == false)
                    {
                        // Inserting at Count appends, so these follow the configured tops before
                        // the sort below.
                        result.Insert(result.Count, attribute);
                    }
                }
            }

            //Filter non-top properties
            serverAdvancedProperties = new ObservableCollection<MappingDataUIObject>(
                serverAdvancedProperties.Where(item => item.IsTop == false)
            );

            //Dirty workaround to keep Top properties on top
            result = new ObservableCollection<MappingDataUIObject>(result.OrderByDescending(item => item.Description).ToList());
            // Top items are dropped by the IsTop filter above, so this list holds only the rest,
            // ascending.
            serverAdvancedProperties = new ObservableCollection<MappingDataUIObject>(serverAdvancedProperties.OrderBy(item => item.Description));

            // The tops are in descending order and each goes in at index 0, so they end up
            // ascending at the front. With tops "mail" and "cn", "mail" is inserted first, then
            // "cn" ahead of it, giving cn, mail, then the rest.
            foreach (MappingDataUIObject data in result)
            {
                // Remove drops any copy already in the list so the insert doesn't duplicate it;
                // with no copy present it does nothing.
                serverAdvancedProperties.Remove(data);
                serverAdvancedProperties.Insert(0, data);
            }

            return serverAdvancedProperties;
        }

        public void ClearFilter()
        {
            // Clears the search text and rebinds the combo to the full advanced list, undoing a
            // search filter.
            ServerPropertiesSearch.Text = string.Empty;
            cbNewProperty.ItemsSource = _serverAdvancedProperties;
        }

        /// <summary>
        /// Rebuilds everything from a new parse and property set. The filter is cleared first so
        /// the combo shows _serverAdvancedProperties again before that collection is refilled in
        /// place.
        /// </summary>
        public void UpdateProperties(ParsedResult result, ObservableCollection<MappingDataUIObject> serverProperties,
            ObservableCollection<MappingDataUIObject> serverAdvancedProperties, 
            bool isADMode)
        {
            //Clear filter
            ClearFilter();

            _adMode = isADMode;

            _userProperties.Clear();

            // Through ref, serverAdvancedProperties now holds the sorted collection, and the loop
            // below copies that into the bound list.
            SortProperties(ref serverAdvancedProperties);

            //Update List of properties from the CSV file
            if (result != null && result.RowsCount > 0)
            {
                _parsedResult = result;

                // Row 0 is the header; each non-empty cell becomes a user property whose Key is
                // its column index. Headers "First", "", "Mail" give Keys 0 and 2, so empty
                // columns keep their numbering.
                for (int i = 0; i < result[0].Length; i++)
                {
                    string value = Convert.ToString(result[0, i]);

                    if (string.IsNullOrEmpty(value) == false)
                    {
                        _userProperties.Add(new MappingDataUIObject()
                        {
                            Key = i,
                            Description = value
                        });
                    }
                }
            }

            //Update default server properties
            _serverProperties.Clear();
            if (_serverProperties != null)
            {
                // ToDictionary throws ArgumentException if two standard properties share a Name.
                _defaultPropertiesName = serverProperties.ToDictionary((item) => item.Name, (v) => v.Type);

                foreach (MappingDataUIObject prop in serverProperties)
                {
                    _serverProperties.Add(prop);
                }
            }

            //Update extended server properties
            _serverAdvancedProperties.Clear();
            if (_serverProperties != null)
            {
                foreach (MappingDataUIObject prop in serverAdvancedProperties)
                {
                    _serverAdvancedProperties.Add(prop);
                }

                // The combo holds the refilled list here, so the first entry is selected when
                // there is one.
                if (cbNewProperty.Items.Count > 0)
                {
                    cbNewProperty.SelectedIndex = 0;
                }
            }

            //Default Mapping
            MapFieldsbyDefault();
        }

        /// <summary>
        /// Builds one user object per CSV row from the current mapping. With the checkbox
        /// unchecked, row 0 is taken as a header and skipped. Each row gets one attribute per
        /// server-list entry, valued from the mapped column; unmapped entries get no value.
        /// </summary>
        public ObservableCollection<UserDataUIObject> GetCurrenuUserObjects()
        {
            var userObjects = new ObservableCollection<UserDataUIObject>();
            int startIndex = cboExportFirstColumn.IsChecked.Value ? 0 : 1;

            for (int i = startIndex; i < _parsedResult.RowsCount; i++)
            {
                UserDataUIObject tempObject = new UserDataUIObject();

                foreach (MappingDataUIObject srvProperty in _serverProperties)
                {
                    AttributeUIObject attribute = new AttributeUIObject(tempObject)
                    {
                        CommandParameterName = srvProperty.Name,
                        Description = srvProperty.Description,
                        Type = srvProperty.Type
                    };

                    if (srvProperty.MappedKey != null)
                    {
                        // MappedKey is the column index chosen by drag and drop, the Map button,
                        // auto-mapping or ApplyMapping.
                        attribute.AttribueValue = _parsedResult[i, srvProperty.MappedKey.Value];
                    }

                    tempObject.Atrributes.Add(attribute);
                }

                var tempStore = tempObject.GetAttributesDictionary();
                // The display label comes from the first non-empty attribute in a fixed order. In
                // AD mode a row with an empty sAMAccountName and a Common-Name of "Sales Desk" is
                // labelled "Sales Desk"; if both are missing or empty it becomes "Undefined User".
                if (_adMode)
                {
                    if (tempStore.ContainsKey("sAMAccountName") && string.IsNullOrEmpty(tempStore["sAMAccountName"].AttribueValue) == false)
                    {
                        tempObject.UserDecription = tempStore["sAMAccountName"].AttribueValue;
                    }
                    else if (tempStore.ContainsKey("Common-Name") && string.IsNullOrEmpty(tempStore["Common-Name"].AttribueValue) == false)
                    {
                        tempObject.UserDecription = tempStore["Common-Name"].AttribueValue;
                    }
                    else
                    {
                        tempObject.UserDecription = "Undefined User";
                    }
                }
                else
                {
                    // Exchange mode tries DisplayName, then Name, then UserPrincipalName.
                    if (tempStore.ContainsKey("DisplayName") && string.IsNullOrEmpty(tempStore["DisplayName"].AttribueValue) == false)
                    {
                        tempObject.UserDecription = tempStore["DisplayName"].AttribueValue;
                    }
                    else if (tempStore.ContainsKey("Name") && string.IsNullOrEmpty(tempStore["Name"].AttribueValue) == false)
                    {
                        tempObject.UserDecription = tempStore["Name"].AttribueValue;
                    }
                    else if (tempStore.ContainsKey("UserPrincipalName") && string.IsNullOrEmpty(tempStore["UserPrincipalName"].AttribueValue) == false)
                    {
                        tempObject.UserDecription = tempStore["UserPrincipalName"].AttribueValue;
                    }
                    else
                    {
                        tempObject.UserDecription = "Undefined User";
                    }
                }                
                userObjects.Add(tempObject);
            }

            return userObjects;
        }

        private void UserPropertiesList_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            startPoint = e.GetPosition(null);
        }

        private void UserPropertiesList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            Point mousePos = e.GetPosition(null);
            Vector diff = startPoint - mousePos;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // A drag starts only once the pointer, with the left button held, moves past the
                // system's minimum drag distance on either axis, so a plain click still just
                // selects.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    ListView listView = sender as ListView;
                    // Walks up from the element under the pointer to the row container, since the
                    // original source is usually a child inside the row.
                    ListViewItem listViewItem =
                        UIHelper.FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);

                    if (listViewItem != null)
                    {
                        object content = listView.ItemContainerGenerator.ItemFromContainer(listViewItem);

                        // Initialize the drag & drop operation
                        DataObject dragData = new DataObject("NameValueDrag", content);
                        // The dragged user property travels under the custom "NameValueDrag"
                        // format that the drop and drag-enter handlers check for.
                        DragDrop.DoDragDrop(listViewItem, dragData, DragDropEffects.Link);
                    }
                }
            }
        }

        /// <summary>
        /// Dropping a user property on a server row maps it. The name and flag are always set, but
        /// the column index, Clear button and change event follow only when the dropped item has a
        /// Key.
        /// </summary>
        private void ServerPropertiesList_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("NameValueDrag"))
            {
                MappingDataUIObject prop = (MappingDataUIObject)e.Data.GetData("NameValueDrag");

                ListViewItem listViewItem =
                UIHelper.FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);

                if (listViewItem != null)
                {
                    (listViewItem.Content as MappingDataUIObject).MappedName = prop.Description;
                    (listViewItem.Content as MappingDataUIObject).HasUserProperty = true;
                    if (prop.Key != null)
                    {
                        (listViewItem.Content as MappingDataUIObject).MappedKey = prop.Key.Value;
                        ClearMap.IsEnabled = true;
                        Updated();
                    }
                }
            }
        }

        /// <summary>
        /// Refuses the drop when the data lacks the custom format, comes from the same element, or
        /// the original source isn't a list row; other cases keep the default effect.
        /// </summary>
        private void ServerPropertiesList_DragEnter(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("NameValueDrag") ||
                sender == e.Source ||
                !(e.OriginalSource is ListViewItem))
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// The button-based counterpart of drag and drop: maps the selected user property onto the
        /// selected server property.
        /// </summary>
        private void MapProperty_Click(object sender, RoutedEventArgs e)
        {
            if ((UserPropertiesList.SelectedItem != null) &&
                (ServerPropertiesList.SelectedItem != null))
            {
                MappingDataUIObject srvProperty = ServerPropertiesList.SelectedItem as MappingDataUIObject;
                MappingDataUIObject usrProperty = UserPropertiesList.SelectedItem as MappingDataUIObject;

                srvProperty.MappedName = usrProperty.Description;

                // As with drop, without a Key only the name is copied and no change event is
                // raised.
                if (usrProperty.Key != null)
                {
                    srvProperty.MappedKey = usrProperty.Key.Value;
                    ClearMap.IsEnabled = true;
                    Updated();
                }
            }
        }

        private void ClearMap_Click(object sender, RoutedEventArgs e)
        {
            ClearExistingMap();
            // Disabled after clearing, since no entry is mapped any more.
            ClearMap.IsEnabled = false;
            Updated();
        }

        /// <summary>
        /// Clears the name and column index on every entry of whatever collection the server list
        /// currently shows.
        /// </summary>
        private void ClearExistingMap()
        {
            System.Collections.IEnumerable props = ServerPropertiesList.ItemsSource;

            foreach (var resultEntry in props)
            {
                (resultEntry as MappingDataUIObject).MappedName = string.Empty;
                (resultEntry as MappingDataUIObject).MappedKey = null;
            }
        }

        /// <summary>
        /// Drops every mapping and redoes name-based auto-mapping, as after a fresh load.
        /// </summary>
        private void DefaultMap_Click(object sender, RoutedEventArgs e)
        {
            ClearExistingMap();
            MapFieldsbyDefault();
            Updated();
        }

        /// <summary>
        /// Applies a saved mapping: keeps entries the control recognises, rebinds the server list
        /// to them and raises ApplyButtonPressed. The list passed in is cleared and refilled with
        /// the kept entries, so the caller sees the result. Needs UpdateProperties to have run so
        /// the lookups below have data.
        /// </summary>
        public void ApplyMapping(List<MappingDataUIObject> mappingData)
        {
            List<MappingDataUIObject> serverProperties = new List<MappingDataUIObject>();

            for(int i = 0; i < mappingData.Count; i++)
            {
                MappingDataUIObject mappingDataUIObject = mappingData[i];

                // An entry is kept when its Description matches an advanced or backed-up property,
                // or its Name matches a standard one, all ignoring case. Backups are still
                // separate here, as they are returned only below.
                if (_serverAdvancedProperties.Any(item => item.Description.Equals(mappingDataUIObject.Description, StringComparison.InvariantCultureIgnoreCase)) ||
                    _defaultPropertiesName.Any(item => item.Key.Equals(mappingDataUIObject.Name, StringComparison.InvariantCultureIgnoreCase)) ||
                    _backupProperties.Any(item => item.Description.Equals(mappingDataUIObject.Description, StringComparison.InvariantCultureIgnoreCase)))
                {
                    serverProperties.Add(mappingDataUIObject);
                }
            }

            mappingData.Clear();

            //Return advanced properties, that were removed
            foreach (MappingDataUIObject data in _backupProperties)
            {
                // Properties added with the Add button go back to the advanced list, since the new
                // mapping replaces the server list.
                _serverAdvancedProperties.Add(data);
            }
            _backupProperties.Clear();

            foreach (MappingDataUIObject prop in serverProperties)
            {
                //Check user properties
                if (_userProperties.Any(item => item.Description == prop.MappedName))
                {
                    prop.HasUserProperty = true;
                    
                    MappingDataUIObject targetProperty = _userProperties.FirstOrDefault(item => item.Description == prop.MappedName);
                    
                    if (targetProperty != null)
                    {
                        // Column index from the CSV, and type from the advanced property with that
                        // name or else the standard one; a name found in neither yields a default
                        // pair, so Type becomes null.
                        prop.MappedKey = targetProperty.Key;
                        //Update type for custom properties
                        MappingDataUIObject serverProp = _serverAdvancedProperties.FirstOrDefault(item => item.Description.Equals(prop.MappedName, StringComparison.InvariantCultureIgnoreCase));
                        KeyValuePair<string, string> defaultProp = _defaultPropertiesName.FirstOrDefault(item => item.Key.Equals(prop.MappedName, StringComparison.InvariantCultureIgnoreCase));
                        prop.Type = serverProp != null ? serverProp.Type : defaultProp.Value;
                    }
                    mappingData.Add(prop);
                }
                else
                {
                    // No header matches, so the entry is kept but marked as having no user
                    // property.
                    prop.HasUserProperty = false;
                    MappingDataUIObject targetProperty = _userProperties.FirstOrDefault(item => item.Description == prop.MappedName);

                    if (targetProperty != null)
                    {
                        prop.MappedKey = targetProperty.Key;
                    }
                    mappingData.Add(prop);
                }
            }

            // Replaced with a new collection and rebound, so later checks comparing ItemsSource
            // with this field compare against the new instance.
            _serverProperties = new ObservableCollection<MappingDataUIObject>(mappingData);
            ServerPropertiesList.ItemsSource = _serverProperties;

            ApplyMappingEventArgs args = new ApplyMappingEventArgs();
            // Raised with a null sender and empty arguments.
            ApplyButtonPressed(null, args);
        }

        /// <summary>
        /// Asks the parse result to match the names of every server property, standard and
        /// advanced, then maps each property whose Description is among the matched names onto its
        /// column.
        /// </summary>
        private void MapFieldsbyDefault()
        {
            if (_parsedResult != null)
            {
                List<string> properties = _serverProperties.Select(item => item.Description).ToList();
                properties.AddRange(_serverAdvancedProperties.Select(item => item.Description).ToList());

                _parsedResult.Match(properties.ToArray());

                if (_parsedResult.HasFieldNames == true)
                {
                    bool enableMapAll = false;
                    // NameIndexPairs maps matched names to column indices; a server property
                    // "Mail" found in column 3 gets MappedName "Mail" and MappedKey 3.
                    Dictionary<string, int> matchResults = _parsedResult.NameIndexPairs;

                    foreach (MappingDataUIObject item in _serverProperties)
                    {
                        if (matchResults.ContainsKey(item.Description))
                        {
                            item.MappedName = item.Description;
                            item.MappedKey = matchResults[item.Description];

                            enableMapAll = true;
                        }
                    }

                    foreach (MappingDataUIObject item in _serverAdvancedProperties)
                    {
                        if (matchResults.ContainsKey(item.Description))
                        {
                            item.MappedName = item.Description;
                            item.MappedKey = matchResults[item.Description];
                        }
                    }

                    // Only a match among the standard properties enables the Clear button and
                    // raises the change event; advanced matches are mapped silently.
                    if (enableMapAll == true)
                    {
                        ClearMap.IsEnabled = true;
                        Updated();
                    }
                }
            }
        }

        /// <summary>
        /// Moves the combo's selected advanced property into the server list and records it in
        /// _backupProperties so ApplyMapping can return it.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (_serverProperties != null && _serverAdvancedProperties != null && _serverAdvancedProperties.Count > 0)
            {
                MappingDataUIObject prop = cbNewProperty.SelectedItem as MappingDataUIObject;

                if (prop != null)
                {
                    int activeIndex = cbNewProperty.SelectedIndex;

                    _serverAdvancedProperties.Remove(prop);
                    _backupProperties.Add(prop); //For Clearing Map
                    // While a search filter is active the combo shows a filtered copy, so the item
                    // is removed from that copy as well.
                    if (cbNewProperty.ItemsSource != _serverAdvancedProperties)
                    {
                        var targetCollection = cbNewProperty.ItemsSource as ObservableCollection<MappingDataUIObject>;
                        if (targetCollection != null && targetCollection.Contains(prop))
                        {
                            targetCollection.Remove(prop);
                        }
                    }

                    _serverProperties.Add(prop);
                    if (prop.MappedKey.HasValue)
                    {
                        ClearMap.IsEnabled = true;
                    }

                    // If the server list currently shows another collection, the item is added
                    // there too, but only when it matches the search text, ignoring case, and only
                    // then is the change event raised.
                    if (ServerPropertiesList.ItemsSource != _serverProperties)
                    {
                        if (!string.IsNullOrEmpty(ServerPropertiesSearch.SearchText) && prop.Description.ToLowerInvariant().Contains(ServerPropertiesSearch.SearchText.ToLowerInvariant()))
                        {
                            var targetCollection = ServerPropertiesList.ItemsSource as ObservableCollection<MappingDataUIObject>;
                            if (targetCollection != null)
                            {
                                targetCollection.Add(prop);
                                Updated();
                            }
                        }
                    }

                    if (_serverAdvancedProperties.Count > 0)
                    {
                        //Stay in Place, not return to Top
                        cbNewProperty.SelectedIndex = Math.Min(activeIndex, _serverAdvancedProperties.Count - 1);
                    }
                }
            }
        }

        /// <summary>
        /// Rebinds the combo to the advanced properties whose Description contains the search text,
        /// ignoring case; empty text restores the full list.
        /// </summary>
        private void ServerPropertiesSearch_Search(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(ServerPropertiesSearch.SearchText))
            {
                cbNewProperty.ItemsSource = _serverAdvancedProperties;
            }
            else
            {
                // The filter builds a new collection, so changes to _serverAdvancedProperties
                // don't appear in the combo until it is rebound.
                List<MappingDataUIObject> filtratedProperties = _serverAdvancedProperties.Where(item => item.Description.ToLowerInvariant().Contains(ServerPropertiesSearch.SearchText.ToLowerInvariant())).ToList();
                cbNewProperty.ItemsSource = new ObservableCollection<MappingDataUIObject>(filtratedProperties);
            }

            if (cbNewProperty.Items.Count > 0)
            {
                cbNewProperty.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Clears the mapping of the right-clicked entry only.
        /// </summary>
        private void cmClearpMap_Click(object sender, RoutedEventArgs e)
        {
            if (_contextMenuActiveItem != null)
            {
                _contextMenuActiveItem.MappedKey = null;
                _contextMenuActiveItem.MappedName = string.Empty;
            }

            if (_serverProperties != null)
            {
                int mappedCount = _serverProperties.Count(item => item.MappedKey != null);
                // The button state is recounted from MappedKey, since other entries may still be
                // mapped.
                ClearMap.IsEnabled = mappedCount != 0;
            }
        }

        /// <summary>
        /// Returns the right-clicked entry to the advanced properties and re-sorts them.
        /// </summary>
        private void cmRemove_Click(object sender, RoutedEventArgs e)
        {
            if (_contextMenuActiveItem != null)
            {
                if (ServerPropertiesList.ItemsSource != _serverProperties)
                {
                    var targetCollection = ServerPropertiesList.ItemsSource as ObservableCollection<MappingDataUIObject>;
                    // Removes the entry from the collection the list currently shows; this assumes
                    // that collection is an ObservableCollection.
                    targetCollection.Remove(_contextMenuActiveItem);
                    Updated();
                }

                _serverProperties.Remove(_contextMenuActiveItem);
                _serverAdvancedProperties.Insert(0, _contextMenuActiveItem);

                // Through ref, the field now holds the newly sorted collection, and the combo is
                // bound to that same instance.
                cbNewProperty.ItemsSource = SortProperties(ref _serverAdvancedProperties);

                if (cbNewProperty.Items.Count > 0)
                {
                    cbNewProperty.SelectedIndex = 0;
                    Updated();
                }
            }
        }

        private void ServerPropertiesList_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ListViewItem listViewItem =
                UIHelper.FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);

            // A click that hits no row is marked handled, which stops the event from routing
            // further.
            e.Handled = (listViewItem == null);

            _contextMenuActiveItem = listViewItem != null ? listViewItem.Content as MappingDataUIObject : null;

            if (_contextMenuActiveItem != null)
            {
                // Remove is disabled for names in the AD mandatory fields list.
                cmRemove.IsEnabled = MandatoryFieldsHelper.ADMandatoryFields.Contains(_contextMenuActiveItem.Name) == false;
            }
        }

        private void UserPropertiesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Map works only when both lists have a selection.
            if (UserPropertiesList.SelectedIndex >= 0 && ServerPropertiesList.SelectedIndex >= 0)
            {
                MapProperty.IsEnabled = true;
            }
            else
            {
                MapProperty.IsEnabled = false;
            }
        }

        /// <summary>
        /// Opens the saved-maps dialog modally, centred on the window holding this control;
        /// applying a map there calls back into ApplyMapping.
        /// </summary>
        private void SavedMaps_Click(object sender, RoutedEventArgs e)
        {
            SavedMapsWindow savedMaps = new SavedMapsWindow(_adMode);
            _parentWindow = GetVisualParent<Window>(this);
            savedMaps.Owner = _parentWindow;
            savedMaps.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            savedMaps.ApplyButtonPressed += savedMapsWindow_ApplyButtonPressed;
            savedMaps.ShowDialog();
        }

        /// <summary>
        /// Returns the nearest T among sender and its visual ancestors, sender included, or null if
        /// none; sender must be a DependencyObject or the cast throws InvalidCastException.
        /// </summary>
        public static T GetVisualParent<T>(object sender) where T : DependencyObject
        {
            var vParent = (DependencyObject)sender;

            while (vParent != null && !(vParent is T))
            {
                vParent = System.Windows.Media.VisualTreeHelper.GetParent(vParent);
            }

            return vParent as T;
        }

        private void savedMapsWindow_ApplyButtonPressed(object sender, ApplyMappingEventArgs e)
        {
            CurrentMapping = e.Mapping;
            ApplyMapping(e.Mapping.MappingData);
        }

        private void SaveMapping_Click(object sender, RoutedEventArgs e)
        {
            // The dialog gets a new list holding the current server-list entries, together with
            // the mode.
            var saveWindow = new SaveMappingWindow(_serverProperties.ToList(), _adMode);

            _parentWindow = GetVisualParent<Window>(this);
            saveWindow.Owner = _parentWindow;
            saveWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            saveWindow.ShowDialog();
        }
    }
}
