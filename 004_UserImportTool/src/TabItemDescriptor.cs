/*
 * Holds a single flag, IsDynamic, with no logic of its own.
 */
namespace UserImportTool
{
    public class TabItemDescriptor
    {
        public bool IsDynamic { get; set; }
    }
}
