// Stand-in for Windows' WScript.Shell COM object, which Mono can't activate: it answers
// Type.GetTypeFromProgID("WScript.Shell") with its own Shell class, then runs the Setup.exe named
// by the first argument with the other arguments. A shortcut it saves is the four values that
// Setup sets, as lines of text, not a Windows .lnk file.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;

public sealed class Shell {
    public Shortcut CreateShortcut(string path) { return new Shortcut { Path = path }; }
}
public sealed class Shortcut {
    internal string Path;
    public string TargetPath, Arguments, WorkingDirectory, IconLocation;
    public void Save() { File.WriteAllLines(Path, new[] { TargetPath, Arguments, WorkingDirectory, IconLocation }); }
}
internal static class WScriptShell {
    private static bool FromProgID(string progID, ref Type __result) {
        if (progID != "WScript.Shell") return true;
        __result = typeof(Shell); return false;
    }
    [STAThread]
    private static int Main(string[] args) {
        new Harmony("WScriptShell").Patch(typeof(Type).GetMethod("GetTypeFromProgID", new[] { typeof(string), typeof(bool) }), new HarmonyMethod(typeof(WScriptShell), "FromProgID"));
        return (int)Assembly.LoadFrom(args[0]).EntryPoint.Invoke(null, new object[] { args.Skip(1).ToArray() });
    }
}
