/*
 * Builds computer objects from directory search results for computer accounts. It asks the search
 * to load the logon times and the DNS host name, then fills a display name, a last logon date and
 * the underlying directory entry.
 */
using System;
using System.DirectoryServices;

namespace ADRemoval {
  public class AdComputer : AdObject {
    public AdComputer() {
      this.PropertyNames.Add("lastLogon");
      this.PropertyNames.Add("lastLogonTimestamp");
      this.PropertyNames.Add("dNSHostName");
      this.SearchFilter = "(&(objectClass=computer))";
    }

    /// <summary>
    /// Failures while reading a result are logged, and a partly filled computer is still returned;
    /// only an ExternalException with error code -2147016646 is rethrown.
    /// </summary>
    protected override AdObject CreateFromSearchResult(SearchResult result) {

      AdComputer computer = new AdComputer();

      try {
        DirectoryEntry entry = result.GetDirectoryEntry();
        
        if (entry.Properties["dNSHostName"].Value != null) {
          computer.DisplayName = entry.Properties["dNSHostName"].Value.ToString();
        }
        else if (entry.Properties["name"].Value != null) {
          computer.DisplayName = entry.Properties["name"].Value.ToString();
        }
        else {
          computer.DisplayName = entry.Username;
        }

        // lastLogon is preferred over lastLogonTimestamp. Each COM large integer becomes a 64-bit
        // file time and then a local date; with neither set, LastLogon keeps its default.
        if (entry.Properties["lastLogon"].Value != null) {
          computer.LastLogon = AdObjectConvertor.GetDate((Int64)AdObjectConvertor.GetADSIComObjectValue(entry.Properties["lastLogon"].Value));
        }
        else if (entry.Properties["lastLogonTimestamp"].Value != null) {
          computer.LastLogon = AdObjectConvertor.GetDate((Int64)AdObjectConvertor.GetADSIComObjectValue(entry.Properties["lastLogonTimestamp"].Value));
        }

        computer.DirectoryEntry = entry;

      }
      catch (Exception ex) {
        Logger.Log.Error("Failed on search result parsing", ex);
        if (ex is System.Runtime.InteropServices.ExternalException) {
          if (((System.Runtime.InteropServices.ExternalException)ex).ErrorCode == -2147016646) {
            throw;
          }
        }
      }

      return computer;
    }
  }
}
