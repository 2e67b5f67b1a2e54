using System.Configuration;

namespace ADRemoval
{
  /// <summary>
  /// Settings from the appSettings of the program's config file.
  /// </summary>
  public static class Settings
  {
    public static bool SoftwareGraphicsOverride
    {
      get { return ConfigurationManager.AppSettings["SoftwareGraphicsOverride"] == "true"; }
    }
  }
}
