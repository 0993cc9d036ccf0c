using System.IO;

namespace Tests
{
    static class Repo
    {
        /// <summary>The checkout's root: the first folder above the tests' output that holds Program.sln.</summary>
        public static readonly string Root = Find();

        static string Find()
        {
            string dir = Path.GetDirectoryName(typeof(Repo).Assembly.Location);
            while (!File.Exists(Path.Combine(dir, "Program.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
