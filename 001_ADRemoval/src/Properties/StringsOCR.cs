using System.Resources;

namespace ADRemoval.Properties
{
  /// <summary>
  /// The strings of StringsOCR.resx, as the resource designer exposes them.
  /// </summary>
  internal static class StringsOCR
  {
    private static ResourceManager resourceManager;

    internal static ResourceManager ResourceManager
    {
      get
      {
        return resourceManager ?? (resourceManager = new ResourceManager("ADRemoval.Properties.StringsOCR", typeof(StringsOCR).Assembly));
      }
    }
  }
}
