using System;

namespace ADRemoval
{
  public class AdObjectConvertor
  {
    /// <summary>
    /// Converts an LDAPTimestamp to a readable local date
    /// </summary>
    /// <param name="intDate">int64 object</param>
    public static DateTime GetDate(long intDate)
    { // == http://msdn.microsoft.com/en-us/library/ms675098(v=VS.85).aspx
      return DateTime.FromFileTime(intDate);
    }

    /// <summary>
    /// This converstion is a workaround for Interop COM values
    /// </summary>
    public static object GetADSIComObjectValue(object obj)
    {
      // The ADSI interfaces are tried in order and the first successful cast wins. An
      // InvalidCastException only means "not this type" and is logged at debug level.
      if (obj.GetType().Name.Equals("__ComObject")) {
        ActiveDs.IADsSecurityDescriptor securityDescriptor;
        try {
          securityDescriptor = (ActiveDs.IADsSecurityDescriptor)obj;
          return securityDescriptor.Owner;
        } catch (InvalidCastException ex) {
          Logger.Log.Debug("Cast exception", ex);
        }

        ActiveDs.IADsLargeInteger largeInteger;
        try {
          largeInteger = (ActiveDs.IADsLargeInteger)obj;
          // Combines two 32-bit halves, the low one unsigned. For example, HighPart 1 and LowPart 5
          // give 4294967301.
          Int64 result = largeInteger.HighPart * (long)Math.Pow(2, 32);
          result += (uint)largeInteger.LowPart;
          return result;
        } catch (InvalidCastException ex) {
          Logger.Log.Debug("Cast exception", ex);
        }

        ActiveDs.IADsDNWithBinary binaryValue;
        try {
          binaryValue = (ActiveDs.IADsDNWithBinary)obj;
          return binaryValue.BinaryValue;
        } catch (InvalidCastException ex) {
          Logger.Log.Debug("Cast exception", ex);
        }

        ActiveDs.IADsDNWithString withString;
        try {
          withString = (ActiveDs.IADsDNWithString)obj;
          return withString.StringValue;
        } catch (InvalidCastException ex) {
          Logger.Log.Debug("Cast exception", ex);
        }

        // Reached only when no listed interface matched.
        throw new ArgumentException("Unknown COM Object type.");
      } else {
        throw new ArgumentException("Object is not a COM Object.");
      }
    }
  }
}
