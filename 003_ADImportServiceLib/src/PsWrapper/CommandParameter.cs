/*
 * Holds one name/value pair that LocalPsExecutor adds to a PowerShell command. The parameterless
 * constructor leaves both values null.
 */
namespace ADImportServiceLib.PsWrapper
{
    public class CommandParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }

        public CommandParameter() : this(null, null)
        {
        }

        public CommandParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }


    }
}
