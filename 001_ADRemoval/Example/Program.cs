// Example: finds users and computers on the stand-in's domain controller, reached by two of this
// machine's names as two controllers, and exports them to CSV (the first argument, or
// accounts.csv in the Documents folder).
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace ADRemoval.Example
{
  static class Program
  {
    static int Main(string[] args)
    {
      var servers = new Dictionary<string, DirectoryEntry>
      {
        { "127.0.0.1", new DirectoryEntry("LDAP://127.0.0.1", @"EXAMPLE\Administrator", "P@ssw0rd1") },
        { "localhost", new DirectoryEntry("LDAP://localhost", @"EXAMPLE\Administrator", "P@ssw0rd1") }
      };
      var found = new List<AdObject>();
      foreach (var search in new AdObject[] { new AdUser(), new AdComputer() })
      {
        // One collection per search, shared by the controllers, so duplicates merge.
        var collected = new List<AdObject>();
        var sync = new object();
        foreach (var root in servers.Values)
          search.GetItemsWithNotification(root, servers, collected, (item, isLast, controllers) => found.Add(item), sync);
      }
      foreach (var item in found)
        Console.WriteLine("{0}\t{1}\t{2}", item.DisplayName, item.LastLogon, item.DirectoryEntryPath);

      string message;
      var file = args.Length > 0 ? args[0] : "accounts";
      if (!ExportHelper.ExportToCSV(file, ExportColumnsTypes.Name | ExportColumnsTypes.Logon | ExportColumnsTypes.Path, found, out message))
      {
        Console.Error.WriteLine(message);
        return 1;
      }
      Console.WriteLine("Exported {0} accounts", found.Count);
      return 0;
    }
  }
}
