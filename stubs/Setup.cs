// Stand-in for the Iris installer (an Inno Setup program), served by stubs/update-server. It installs
// nothing: it appends one line, its version and the arguments it was given, to install.log in the
// folder that /DIR names, and ends.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

static class Setup {
    static int Main(string[] args) {
        string version = Regex.Match(Path.GetFileName(typeof(Setup).Assembly.Location), @"^Iris-Setup-(.+)-x64\.exe$").Groups[1].Value;
        string folder = args.Where(a => a.StartsWith("/DIR=")).Select(a => a.Substring(5).Trim('"')).LastOrDefault();
        if (string.IsNullOrEmpty(folder)) return 1;
        File.AppendAllText(Path.Combine(folder, "install.log"), version + " " + string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
