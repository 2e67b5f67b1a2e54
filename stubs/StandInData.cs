// Stand-in helper: where the stand-ins in stubs/ keep their state. Not part of any Windows API.
using System;
using System.IO;
using System.Reflection;

namespace StandIn
{
    /// <summary>
    /// The folder named by STANDIN_DATA (default: "standin-data" under the temp folder). A file
    /// that is missing there is seeded from the sample embedded in the stand-in assembly.
    /// </summary>
    internal static class StandInData
    {
        public static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("STANDIN_DATA");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Path.GetTempPath(), "standin-data");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public static string File(string name)
        {
            var path = Path.Combine(Folder, name);
            if (!System.IO.File.Exists(path))
            {
                using (var sample = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                using (var target = System.IO.File.Create(path))
                    sample.CopyTo(target);
            }
            return path;
        }
    }
}
