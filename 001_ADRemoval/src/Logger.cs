using log4net;

namespace ADRemoval
{
  public static class Logger
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(Logger));

    /// <summary>
    /// Gets the application logger
    /// </summary>
    public static ILog Log
    {
      get { return log; }
    }
  }
}
