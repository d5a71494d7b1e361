using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

// Stand-in for the app that the launcher starts (ExeName in src/launcher.cs), which is another program.
// It plays only the app's side of the sxs-state.json protocol. Each start appends "VERSION NONCE [arg]..."
// to app.log in the root, then does the words of one line of the file `plan` in its working folder
// (one line per start of this version, the last line repeating; no file: `ack quit`):
// ack promotes the pending version when it is this one, quit writes cleanExitNonce and exits 0,
// crash exits 1, a number keeps running that many milliseconds.

internal static class App
{
    private static string root;

    private static int Main(string[] args)
    {
        root = Environment.GetEnvironmentVariable("YF_SXS_ROOT");
        var version = Environment.GetEnvironmentVariable("YF_SXS_VERSION");
        var nonce = Environment.GetEnvironmentVariable("YF_SXS_NONCE");
        var log = Path.Combine(root, "app.log");
        File.AppendAllText(log, version + " " + nonce + string.Concat(args.Select((a) => " [" + a + "]")) + Environment.NewLine);
        var plan = File.Exists("plan") ? File.ReadAllLines("plan") : new[] { "ack quit" };
        int start = File.ReadAllLines(log).Count((l) => l.StartsWith(version + " ")) - 1;
        foreach (var word in plan[Math.Min(start, plan.Length - 1)].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int ms;
            if (word == "crash") return 1;
            if (word == "quit") { Update((s) => s["cleanExitNonce"] = nonce); return 0; }
            if (word == "ack") Update((s) =>
            {
                if (s.ContainsKey("pending") && s["pending"] as string == version)
                {
                    s["previous"] = s.ContainsKey("current") ? s["current"] : null;
                    s["current"] = version; s["pending"] = null; s["attempts"] = 0;
                    s["promotedAt"] = DateTime.UtcNow.ToString("o"); s["probationCrashes"] = 0;
                }
            });
            else if (int.TryParse(word, out ms)) Thread.Sleep(ms);
        }
        return 0;
    }

    // Reads sxs-state.json, changes it and writes it back as the launcher's WriteState does.
    private static void Update(Action<Dictionary<string, object>> change)
    {
        var js = new JavaScriptSerializer();
        var dst = Path.Combine(root, "sxs-state.json");
        var s = File.Exists(dst) ? js.Deserialize<Dictionary<string, object>>(File.ReadAllText(dst)) : new Dictionary<string, object>();
        change(s);
        var tmp = Path.Combine(root, "sxs-state.json." + Process.GetCurrentProcess().Id + ".tmp");
        File.WriteAllText(tmp, js.Serialize(s));
        if (File.Exists(dst)) File.Replace(tmp, dst, null);
        else File.Move(tmp, dst);
    }
}
