/*
 * Reads a CSV or Excel file into a ParsedResult, one string array per row, and picks the reader by
 * file extension. CSV lines are split on the current culture's list separator. Excel workbooks are
 * read through OLE DB, and the rows of every table it lists are appended in schema order.
 * CheckFile reports whether a file can be handled: CSV always, and Excel only when the
 * Excel.Application class is registered.
 */
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using System;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UserImportTool
{
    public class DataParser
    {
        public ParsedResult ParseData(string filename)
        {
            string extention = Path.GetExtension(filename);
            // Path.GetExtension returns null only for a null path. A name with no extension yields
            // an empty string, which reaches the default case and throws.
            if (extention == null)
                return null;
            switch (extention.ToLowerInvariant())
            {
                case (".csv"):
                    {
                        return ParseDataCSV(filename);
                    }
                case (".xls"):
                case (".xlsx"):
                    {
                        return ParseDataExcel(filename);
                    }
                default:
                    {
                        throw new ArgumentException("Only *.csv, *.xls or *.xlsx file formats are supported");
                    }
            }
        }
        private ParsedResult ParseDataCSV(string filename)
        {
            Logger.Log.Debug("Parsinf CSV file");
            ParsedResult parsedData = new ParsedResult();
            using (TextFieldParser myReader = new TextFieldParser(filename))
            {
                // The delimiter follows the user's culture, for example "," in en-US and ";" in
                // many European cultures.
                myReader.Delimiters = new string[] { CultureInfo.CurrentCulture.TextInfo.ListSeparator };
                myReader.TextFieldType = FieldType.Delimited;
                myReader.TrimWhiteSpace = true;
                // Lines beginning with "#" are skipped as comments.
                myReader.CommentTokens = new string[] { "#" };
                while (!myReader.EndOfData)
                {
                    parsedData.Add(myReader.ReadFields());
                }
            }

            return parsedData;
        }
        private ParsedResult ParseDataExcel(string filename)
        {
            Logger.Log.Debug("Parsinf Excel file");
            ParsedResult parsedData = new ParsedResult();
            // HDR=No keeps the first row as data, and IMEX=1 reads mixed columns as text. This
            // needs the ACE OLE DB provider to be installed; an xlsx workbook is named as such.
            string conectionString = string.Format("Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0};Extended Properties=\"{1};HDR=No;IMEX=1\"", filename,
                Path.GetExtension(filename).Equals(".xlsx", StringComparison.OrdinalIgnoreCase) ? "Excel 12.0 Xml" : "Excel 8.0");
            using (OleDbConnection excelFile = new OleDbConnection(conectionString))
            {
                excelFile.Open();
                // Lists every table in the workbook, and each one is read into the same result,
                // one after another.
                DataTable tableNames = excelFile.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                if (tableNames != null)
                {
                    foreach (DataRow table in tableNames.Rows)
                    {
                        OleDbCommand excelCommand = excelFile.CreateCommand();
                        // Brackets are needed because sheet names can contain spaces and usually
                        // end in "$".
                        excelCommand.CommandText = String.Format("SELECT * FROM [{0}]", table["TABLE_NAME"]);

                        var reader = excelCommand.ExecuteReader();
                        if (reader != null && reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                if (reader.VisibleFieldCount > 0)
                                {
                                    object[] arrayData = new object[reader.VisibleFieldCount];
                                    reader.GetValues(arrayData);

                                    // A row whose single value is empty is dropped. Rows with more
                                    // columns are kept even if every cell is empty.
                                    if (arrayData.Length != 0 && !(arrayData.Length == 1 && (String.IsNullOrEmpty(Convert.ToString(arrayData[0])))))
                                    {
                                        // Convert.ToString turns a DBNull cell into an empty
                                        // string, so every row becomes plain strings.
                                        parsedData.Add((from item in arrayData select Convert.ToString(item)).ToArray<string>());
                                    }
                                }
                            }
                        }
                        if (reader != null)
                        {
                            reader.Close();
                        }
                        excelCommand.Dispose();
                    }
                }
            }
            return parsedData;
        }
        internal bool CheckFile(string filename)
        {
            string extention = Path.GetExtension(filename);
            if (extention == null)
            {
                return false;
            }
            if (extention.ToLowerInvariant().Equals(".csv"))
            {
                return true;
            }
            else if (extention.ToLowerInvariant().Equals(".xls") || extention.ToLowerInvariant().Equals(".xlsx"))
            {
                // Excel is detected by the presence of the Excel.Application key under
                // HKEY_CLASSES_ROOT.
                RegistryKey classesRoot = Registry.ClassesRoot;
                using (RegistryKey key = classesRoot.OpenSubKey("Excel.Application"))
                {
                    return key != null;
                }
            }
            else
            {
                return false;
            }
        }
    }
}
