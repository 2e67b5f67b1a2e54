/*
 * Counts upward from Running at 0, so Stopped is 1 and Undefined is 7.
 */
namespace UserImportTool.ServiceInstaller
{
    public enum ServiceState
    {
        Running = 0,
        Stopped,
        Paused,
        StartPending,
        StopPending,
        PausePending,
        ContinuePending,
        Undefined
    }
}
