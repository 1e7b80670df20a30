// Stand-in for the release installer that the download site serves: it installs nothing and only
// writes the arguments it was started with into "<its own path>.args".
using System.IO;
using System.Reflection;

class Installer
{
    static void Main(string[] args)
    {
        File.WriteAllText(Assembly.GetEntryAssembly().Location + ".args", string.Join(" ", args));
    }
}
