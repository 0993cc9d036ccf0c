using System.IO;

namespace Tests
{
    static class Repo
    {
        /// <summary>The checkout's root: the first folder above the tests' output that holds Program.sln.</summary>
        public static readonly string Root = Find();

        /// <summary>A new empty folder under the system's temporary folder.</summary>
        public static string Temp(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), name + "-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string Find()
        {
            string dir = Path.GetDirectoryName(typeof(Repo).Assembly.Location);
            while (!File.Exists(Path.Combine(dir, "Program.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
