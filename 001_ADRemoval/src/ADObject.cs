/*
 * Searches a directory for objects that match a subclass's filter and turns each result into an
 * AdObject. Copies of one object that arrive from several connected servers are grouped by display
 * name. GetItemsWithNotification runs the search, builds each item through the subclass's
 * CreateFromSearchResult while holding syncObj, and holds the item in the shared collection until
 * the group is complete. It then reports the copy with the latest logon through a callback.
 * ResourceHelper separately looks up strings from a resource manager that is set once before first
 * use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace ADRemoval
{
    public class ResourceHelper
    {
        /// <summary>
        /// An internal resource manager to retrieve resources from the assembly.
        /// </summary>
        static System.Resources.ResourceManager _internalManager;

        /// <summary>
        /// Static construtor loading the Internal resource manager.
        /// </summary>
        static ResourceHelper()
        {
            if (_internalManager == null)
            {
                // The static constructor runs once, before the first GetString call, so every
                // lookup uses this manager.
                _internalManager = Properties.StringsOCR.ResourceManager;
            } // end: if (_internalManager == null)

        }
        public static string GetString(string name)
        {
            // ResourceManager.GetString returns null when no resource has this name.
            return _internalManager.GetString(name);
        }
    }

    public abstract class AdObject
    {
        /// <summary>
        /// Each subclass constructor sets the filter, and it must be set before
        /// GetItemsWithNotification runs.
        /// </summary>
        protected string SearchFilter;
        /// <summary>
        /// These attributes are requested on top of "name" for every search result.
        /// </summary>
        protected readonly List<string> PropertyNames = new List<string>();

        protected AdObject()
        {
            

        }


        
        /// <summary>
        /// It is called inside the lock on syncObj, and the returned item is added to the shared
        /// collection.
        /// </summary>
        protected abstract AdObject CreateFromSearchResult(SearchResult result);
        
        /// <summary>
        /// Once this is set, the search returns before starting or at the next result, and later
        /// exceptions are not logged.
        /// </summary>
        public bool IsCancelled { get; set; }

        public DirectoryEntry rootDSE { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string DirectoryEntryPath
        {
            get
            {
                return DirectoryEntry != null ? DirectoryEntry.Path : string.Empty;
            }
        }
        public DirectoryEntry DirectoryEntry { get; set; }
        public DateTime LastLogon { get; set; }


        public void GetItemsWithNotification(DirectoryEntry root, Dictionary<String, DirectoryEntry> connectedServers, List<AdObject> objectCollection, Action<AdObject, bool, List<DomainControllerWrapper>> notifyAddItems, object syncObj)
        {
            try
            {
                var searcher = new DirectorySearcher(root, SearchFilter);
                searcher.PropertiesToLoad.Add("name");
                // A nonzero page size makes DirectorySearcher run a paged search.
                searcher.PageSize = int.MaxValue;
                if (IsCancelled) return;
                foreach (var propName in PropertyNames)
                    searcher.PropertiesToLoad.Add(propName);
                if (IsCancelled) return;
 
                var results = searcher.FindAll();
                if (results != null)
                {
                    Logger.Log.DebugFormat("{0} items found", results.Count);
                    foreach (SearchResult result in results)
                    {
                        AdObject item=null;
                        bool merged = false;
                        List<AdObject> similarItems = null;

                        //synchonization section
                        lock (syncObj)
                        {
                            // Cancellation suppresses  any info aggregating
                            if (IsCancelled) return;

                            item = CreateFromSearchResult(result);
                            // The item records which server's root it came from, so merged copies
                            // of the same object can be told apart.
                            item.rootDSE = root;
                            
                            //проверяем нужно ли копить результаты поиска с разных контроллеров
                            if (objectCollection.Count(ad => ad.DisplayName.Equals(item.DisplayName, StringComparison.InvariantCultureIgnoreCase)) == connectedServers.Count - 1)
                            {
                                // Take 3 servers: two copies of "Smith" are already stored, so the
                                // count is 2 == 3-1. Both are removed and, with the new one, form
                                // similarItems. With a single server the count is 0 == 0, so every
                                // item is reported at once and never stored.
                                merged = true;
                                //если элемент дублируется на разных ДС, сохраняем все такие найденные элементы
                                similarItems = objectCollection.Where(ao => ao.DisplayName.Equals(item.DisplayName, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                foreach (var similarItem in similarItems)
                                    objectCollection.Remove(similarItem);
                                similarItems.Add(item);
                            }
                            else
                                objectCollection.Add(item);
                        }

                        //notify
                        if (merged && item != null && similarItems != null && similarItems.Count > 0)
                        {
                            //ищем самый последний вход из найденных и отдаем на отображение
                            var newest = similarItems[0];
                            // lastLogon does not replicate, so each server's copy may differ. On a
                            // tie the earliest copy in the list wins. Notification runs outside
                            // the lock.
                            foreach (var ao in similarItems)
                                if (ao.LastLogon > newest.LastLogon)
                                    newest = ao;                            
                            
                            // Only merged items reach the callback, always with false and a null
                            // controller list.
                            notifyAddItems.Invoke(newest, false, null);
                        }                        
                    }
                }
            }
            catch (Exception ex)
            {
                // After cancellation every error is ignored. Otherwise the error is logged, only
                // that one error code is rethrown, and other failures end the search quietly.
                lock (syncObj)
                    if (!IsCancelled)
                    {
                        Logger.Log.Error("ADObject: Data retreival process failed", ex);
                        if (ex is ExternalException && ((ExternalException) ex).ErrorCode == -2147016646)
                        {
                            //The server is not operational exception thrown out of the loop in order to notify user about the problem.
                            throw;
                        }
                    }
                    
            }
        }
    }

    public class AdUser : AdObject
    {
        public AdUser()
        {
            // Both logon attributes are requested because CreateFromSearchResult falls back from
            // one to the other.
            PropertyNames.Add("lastLogon");
            PropertyNames.Add("lastLogonTimestamp");
            PropertyNames.Add("displayName");
            // Computer accounts also carry objectClass=user, so the filter excludes them
            // explicitly.
            SearchFilter = "(&(objectClass=user)(!objectClass=computer))";
        }
        protected override AdObject CreateFromSearchResult(SearchResult result)
        {
            var user = new AdUser();
            try
            {
                
                var entry = result.GetDirectoryEntry();
                if (entry.Properties["name"].Value != null)
                {
                       user.Name = entry.Properties["name"].Value.ToString();
                }
                // The display name falls back from displayName to name, then to the entry's
                // Username.
                if (entry.Properties["displayName"].Value != null)
                    user.DisplayName = entry.Properties["displayName"].Value.ToString();
                else
                    if (!string.IsNullOrEmpty(user.Name))
                        user.DisplayName = user.Name;
                    else
                        user.DisplayName = entry.Username;


                // If neither attribute is present, LastLogon keeps DateTime.MinValue, so that copy
                // loses to any dated copy when the newest is chosen.
                if (entry.Properties["lastLogon"].Value != null)
                    user.LastLogon = AdObjectConvertor.GetDate((long)AdObjectConvertor.GetADSIComObjectValue(entry.Properties["lastLogon"].Value));
                else
                    if (entry.Properties["lastLogonTimestamp"].Value != null)
                        //lastLogonTimestamp has lower precision than lastLogon. However lastLogon does not replicate
                        user.LastLogon = AdObjectConvertor.GetDate((long)AdObjectConvertor.GetADSIComObjectValue(entry.Properties["lastLogonTimestamp"].Value));

                user.DirectoryEntry = entry;
            }
            catch (Exception ex)
            {
                // Apart from that one error code, the method still returns the user with whatever
                // fields were filled before the failure.
                Logger.Log.Error("Failed on search result parsing", ex);
                if (ex is ExternalException && ((ExternalException) ex).ErrorCode == -2147016646)
                {
                    //The server is not operational exception thrown out of the loop in order to notify user about the problem.
                    throw;
                }
            }
            return user;
        }
    }
    
}
