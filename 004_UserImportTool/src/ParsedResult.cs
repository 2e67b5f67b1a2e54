using System;
using System.Collections.Generic;

namespace UserImportTool
{
    /// <summary>
    /// The rows of a users file as read, the header row included as row 0.
    /// </summary>
    public class ParsedResult
    {
        private readonly List<string[]> _rows = new List<string[]>();

        public int RowsCount
        {
            get { return _rows.Count; }
        }

        /// <summary>
        /// True once Match has found at least one header name among the given names.
        /// </summary>
        public bool HasFieldNames { get; private set; }

        /// <summary>
        /// Header name to column index, for the names Match found.
        /// </summary>
        public Dictionary<string, int> NameIndexPairs { get; private set; }

        public string[] this[int row]
        {
            get { return _rows[row]; }
        }

        /// <summary>
        /// A cell; a row shorter than the header gives an empty value.
        /// </summary>
        public string this[int row, int column]
        {
            get { return column < _rows[row].Length ? _rows[row][column] : string.Empty; }
        }

        public void Add(string[] row)
        {
            _rows.Add(row);
        }

        /// <summary>
        /// Looks for each name among the header cells (row 0), exactly as written.
        /// </summary>
        public void Match(string[] names)
        {
            NameIndexPairs = new Dictionary<string, int>();
            if (_rows.Count > 0)
            {
                for (int i = 0; i < _rows[0].Length; i++)
                {
                    if (Array.IndexOf(names, _rows[0][i]) >= 0 && !NameIndexPairs.ContainsKey(_rows[0][i]))
                    {
                        NameIndexPairs.Add(_rows[0][i], i);
                    }
                }
            }
            HasFieldNames = NameIndexPairs.Count > 0;
        }
    }
}
