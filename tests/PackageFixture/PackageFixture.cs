using System.IO;

// Test helper standing in for an unpacked installer: writes its working directory and the text of
// the two support files beside it into the file named by its first argument.
internal static class PackageFixture
{
    private static int Main(string[] args)
    {
        File.WriteAllLines(args[0], new[] { Directory.GetCurrentDirectory(), File.ReadAllText("data.cab"), File.ReadAllText("InstallerSupport.dat") });
        return 0;
    }
}
