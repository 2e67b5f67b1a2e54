// Stand-in for the ADSI interop assembly ActiveDs: the interfaces the project casts to, and the
// COM object ADSI hands back for large-integer attributes (lastLogon, pwdLastSet). Not
// Microsoft's code.
namespace ActiveDs
{
    public interface IADsLargeInteger
    {
        int HighPart { get; set; }
        int LowPart { get; set; }
    }

    public interface IADsSecurityDescriptor
    {
        object Owner { get; set; }
    }

    public interface IADsDNWithBinary
    {
        object BinaryValue { get; set; }
    }

    public interface IADsDNWithString
    {
        string StringValue { get; set; }
    }

    /// <summary>
    /// Named as the runtime names an ADSI COM object, which the project checks for.
    /// </summary>
    public class __ComObject : IADsLargeInteger
    {
        public __ComObject(long value)
        {
            HighPart = (int)(value >> 32);
            LowPart = unchecked((int)value);
        }

        public int HighPart { get; set; }

        public int LowPart { get; set; }

        internal long Value
        {
            get { return ((long)HighPart << 32) | (uint)LowPart; }
        }
    }
}
