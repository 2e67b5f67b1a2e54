/*
 * Numbers None 0, Running 1, Warning 2, Ok 4, matching TaskProcessStatus.
 */
namespace UserImportTool
{
    public enum ImportProcessStatus
    {
        None = 0,
        Running = 1,
        Warning = 2,
        Ok = 4
    }
}
