/*
 * Writes a list of directory objects to a CSV file, with a flags value choosing which of the name,
 * last logon and directory path columns appear. Cells are quoted and joined by the current
 * culture's list separator. Two comment rows holding the product title and the date come before
 * the column names. Success is reported through the return value and failure text through the out
 * message, instead of by throwing.
 */
using ADRemoval.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ADRemoval
{
  public class ExportHelper
  {
    /// <summary>
    /// Exports List<AdObject>, into CSV file with specified columns.
    /// </summary>
    public static bool ExportToCSV(string filename, ExportColumnsTypes columns, List<AdObject> items, out string message)
    {
      message = string.Empty;
      //1) filename has extenstion. if no add default .CSV
      //2) if directory is not defined, saving filed to user's document folder
      //3) if file with filename exists - erase it
      //4) if file doesnt exist - create
      //5) if all is ok - save as UTF8
      StreamWriter sw = null;
      bool result = false;

      try
      {
        string listSeparator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
        //add extension if doesnt exist
        if (!Path.HasExtension(filename))
        {
          // For example, "report" becomes "report.csv" and, having no directory part, is then
          // placed in the user's personal documents folder.
          filename = filename + ".csv";
        }

        if (string.IsNullOrEmpty(Path.GetDirectoryName(filename)))
        {
          //save into "My Documents" folder
          filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), filename);
        }

        // Passing true writes a UTF-8 byte order mark, and append false overwrites an existing
        // file.
        System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding(true);
        sw = new StreamWriter(filename, append: false, encoding: encoding);

        result = true;

        // Each quoted cell ends with the separator. The path cell, always last, gets none, and any
        // trailing separator is cut off afterwards.
        string tagFormat = "\"{0}\"" + listSeparator;

        //header
        sw.WriteLine(string.Format("# {0}", ResourceHelper.GetString("AssemblyTitle"))); //1st row - product name
        sw.WriteLine(string.Format("# {0}", DateTime.Now.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern))); //2nd row - export date

        System.Text.StringBuilder row = new System.Text.StringBuilder(); //3rd row - column names
        {
          bool isName = (columns & ExportColumnsTypes.Name) == ExportColumnsTypes.Name;
          if (isName)
          {
            row.Append(string.Format(tagFormat, "Name"));
          }

          bool isLogon = (columns & ExportColumnsTypes.Logon) == ExportColumnsTypes.Logon;
          if (isLogon)
          {
            row.Append(string.Format(tagFormat, "Last Logon"));
          }

          bool isPath = (columns & ExportColumnsTypes.Path) == ExportColumnsTypes.Path;
          if (isPath)
          {
            row.Append("\"Directory Entry Path\"");
          }

          var str = row.ToString();
          // With separator ";" and only Name and Logon chosen, the row "Name";"Last Logon"; ends
          // with ";", which is removed.
          if (str.EndsWith(listSeparator))
          {
            str = str.Substring(0, str.Length - listSeparator.Length);
          }

          sw.WriteLine(str);
        }

        //body
        foreach (var item in items)
        {
          row = new System.Text.StringBuilder();
          {
            bool isName = (columns & ExportColumnsTypes.Name) == ExportColumnsTypes.Name;
            if (isName)
            {
              row.Append(string.Format(tagFormat, item.DisplayName));
            }
          }

          {
            bool isLogon = (columns & ExportColumnsTypes.Logon) == ExportColumnsTypes.Logon;
            if (isLogon)
            {
              // The last logon is formatted as text by DateToStringConverter with the current
              // culture.
              row.Append(string.Format(tagFormat, (new DateToStringConverter()).Convert(item.LastLogon, null, null, CultureInfo.CurrentCulture)));
            }

          }

          {
            bool isPath = (columns & ExportColumnsTypes.Path) == ExportColumnsTypes.Path;
            if (isPath)
            {
              row.Append(string.Format("\"{0}\"", item.DirectoryEntryPath));
            }
          }

          var str = row.ToString();
          if (str.EndsWith(listSeparator))
          {
            str = str.Substring(0, str.Length - listSeparator.Length);
          }

          sw.WriteLine(str);
        }

        result = true;

        Logger.Log.DebugFormat("Date exported succesfully to {0}", filename);
      }
      catch (Exception ex)
      {
        // Any failure, including one while opening the file, gives false and puts the exception
        // text in message.
        result = false;
        message = ex.Message;
        Logger.Log.Error("Exporting process faled", ex);
      }
      finally
      {
        // sw is null when the writer could not be created, so closing is skipped in that case.
        if (sw != null)
        {
          sw.Close();
        }
      }

      return result;
    }
  }
}
