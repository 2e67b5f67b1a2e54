using System;

namespace ADRemoval
{
  /// <summary>
  /// The columns an export writes; combine them with |.
  /// </summary>
  [Flags]
  public enum ExportColumnsTypes
  {
    Name = 1,
    Logon = 2,
    Path = 4
  }
}
