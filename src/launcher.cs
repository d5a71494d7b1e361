using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

// SysaVel Agent side-by-side launcher.
// The shortcut/startup entrypoint of a version-folder installation.
// Layout: root holds this launcher, sxs-state.json and launcher.log, plus
// app-<version>/ folders with the real app and a .sxs-verified.json marker.

internal static class Launcher
{
    private const string ExeName = "SysaVel Agent.exe";
    private const int MaxAttempts = 2;
    private const int MaxProbationCrashes = 2;
    private static string root;

    /// <summary>
    /// Arguments that are empty or contain a space, tab or quote are wrapped in quotes, with the
    /// backslashes before a quote or the closing quote doubled and each quote escaped; all others
    /// pass unchanged.
    /// </summary>
    private static readonly Func<string, string> QuoteArg = (a) => a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? a
        : "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", "$1$1\\\""), @"(\\+)$", "$1$1") + "\"";

    private static void Log(string m)
    {
        try { File.AppendAllText(Path.Combine(root, "launcher.log"), DateTime.UtcNow.ToString("o") + " " + m + Environment.NewLine); }
        catch { /* logging must never break the launcher */ }
    }

    private static readonly Regex VerRe = new Regex(@"^app-(\d+\.\d+\.\d+(-[0-9A-Za-z.-]+)?)$");
    // Semver-style comparison. The prerelease part may be a dot sequence
    // such as `184.2-next`; it is compared identifier by identifier.
    private static int Cmp(string a, string b)
    {
        int d = a.IndexOf('-'), e = b.IndexOf('-');
        var na = (d < 0 ? a : a.Substring(0, d)).Split('.').Select(Int32.Parse).ToArray();
        var nb = (e < 0 ? b : b.Substring(0, e)).Split('.').Select(Int32.Parse).ToArray();
        // VerRe guarantees exactly three numeric core parts, so indexes 0 to 2 always exist.
        for (int k = 0; k < 3; k++) if (na[k] != nb[k]) return na[k].CompareTo(nb[k]);
        // No prerelease is higher than any prerelease.
        var pa = d < 0 ? new string[0] : a.Substring(d + 1).Split('.');
        var pb = e < 0 ? new string[0] : b.Substring(e + 1).Split('.');
        // Reached only with equal cores. Two empty lists give 0. If only a has no prerelease the
        // result is 1, so 1.2.0 sorts above 1.2.0-rc.1.
        if (pa.Length == 0 || pb.Length == 0) return pb.Length.CompareTo(pa.Length);
        for (int j = 0; j < Math.Min(pa.Length, pb.Length); j++)
        {
            var x = pa[j]; var y = pb[j];
            if (x == y) continue;
            // NUMERIC identifiers compare as numbers, not strings: `90 < 100`.
            bool xNumeric = Regex.IsMatch(x, @"^\d+$"), yNumeric = Regex.IsMatch(y, @"^\d+$");
            if (xNumeric && yNumeric)
            {
                // Zero-trimmed length decides first, then ordinal digits, so long digit runs never
                // need parsing. "90" vs "100" gives 2 < 3. "007" and "7" compare equal.
                int cl = x.TrimStart('0').Length.CompareTo(y.TrimStart('0').Length);
                return cl != 0 ? cl : string.CompareOrdinal(x.TrimStart('0'), y.TrimStart('0'));
            }
            // Numeric on only one side: numeric sorts before alphanumeric.
            if (xNumeric != yNumeric) return xNumeric ? -1 : 1;
            return string.CompareOrdinal(x, y) < 0 ? -1 : 1;
        }
        // All shared identifiers are equal, so the longer list sorts higher: 1.0.0-a < 1.0.0-a.1.
        return pa.Length.CompareTo(pb.Length);
    }

    private static bool IsReparse(string path)
    {
        // A path whose attributes cannot be read is treated as a reparse point and skipped.
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        catch { return true; }
    }

    private static Dictionary<string, object> ReadState(JavaScriptSerializer js)
    {
        // A missing file or a parse failure yields an empty state, which reads like a fresh install.
        // A file that exists but cannot be read, as while the app swaps in its copy, is retried for
        // about a second and then yields null: the caller must not save over it.
        var path = Path.Combine(root, "sxs-state.json");
        string text = null;
        for (int i = 0; text == null; i++)
        {
            if (!File.Exists(path)) return new Dictionary<string, object>();
            try { text = File.ReadAllText(path); }
            catch { if (i == 20) return null; Thread.Sleep(50); }
        }
        try { return js.Deserialize<Dictionary<string, object>>(text); }
        catch { return new Dictionary<string, object>(); }
    }

    /// <summary>
    /// Writes a temp file, then swaps it in with File.Replace, so readers see either the old file
    /// or the new one whole. Throws on failure; SaveState logs instead.
    /// </summary>
    private static void WriteState(JavaScriptSerializer js, Dictionary<string, object> s)
    {
        // Monotonic save counter.
        s["gen"] = (s.ContainsKey("gen") && s["gen"] is int ? (int)s["gen"] : 0) + 1;
        // Per-WRITER temp name: the app and the launcher can write the state
        // concurrently.
        var tmp = Path.Combine(root, "sxs-state.json." + Process.GetCurrentProcess().Id + ".tmp");
        var dst = Path.Combine(root, "sxs-state.json");
        File.WriteAllText(tmp, js.Serialize(s));
        if (File.Exists(dst)) File.Replace(tmp, dst, null);
        else File.Move(tmp, dst);
    }

    private static void SaveState(JavaScriptSerializer js, Dictionary<string, object> s)
    {
        try { WriteState(js, s); }
        catch (Exception e) { Log("state write failed: " + e.Message); }
    }

    private static string Str(Dictionary<string, object> s, string k) { object v; return s.TryGetValue(k, out v) ? v as string : null; }
    /// <summary>
    /// JavaScriptSerializer returns JSON integers that fit as int; a missing key or any other type
    /// counts as 0.
    /// </summary>
    private static int Int(Dictionary<string, object> s, string k) { object v; return s.TryGetValue(k, out v) && v is int ? (int)v : 0; }

    // `bad` as deserialized: a missing key or a value that is not a list
    // is an empty list.
    private static ArrayList BadList(Dictionary<string, object> s)
    {
        // JavaScriptSerializer returns JSON arrays as ArrayList.
        var l = s.ContainsKey("bad") ? s["bad"] as ArrayList : null;
        return l == null ? new ArrayList() : l;
    }

    private static void Ban(Dictionary<string, object> s, string version, string by)
    {
        var l = BadList(s);
        l.Add(new Dictionary<string, object> { { "version", version }, { "at", DateTime.UtcNow.ToString("o") }, { "by", by } });
        // Needed when BadList created a fresh list that is not yet stored in s.
        s["bad"] = l;
    }

    private static HashSet<string> BannedSet(Dictionary<string, object> s)
    {
        var set = new HashSet<string>();
        foreach (var o in BadList(s))
        {
            var e = o as Dictionary<string, object>;
            if (e != null && Str(e, "version") != null) set.Add(Str(e, "version"));
        }
        return set;
    }

    private static List<string> VerifiedVersions()
    {
        var l = new List<string>();
        foreach (var dir in Directory.GetDirectories(root))
        {
            var name = Path.GetFileName(dir);
            var m = VerRe.Match(name);
            if (!m.Success || IsReparse(dir)) continue;
            // Only folders carrying the setup's verification marker can be
            // put in the launch chain.
            if (!File.Exists(Path.Combine(dir, ".sxs-verified.json"))) continue;
            if (!File.Exists(Path.Combine(dir, ExeName))) continue;
            if (!File.Exists(Path.Combine(dir, "resources", "app.asar"))) continue;
            // Bare version strings without "app-", in directory enumeration order. Callers sort
            // when order matters.
            l.Add(m.Groups[1].Value);
        }
        return l;
    }

    // A missing timestamp or a future-skewed clock is "unknown age", never an error.
    private static double PromotedAgeSec(Dictionary<string, object> s)
    {
        DateTime t;
        if (!DateTime.TryParse(Str(s, "promotedAt"), null, System.Globalization.DateTimeStyles.RoundtripKind, out t)) return -1;
        var age = (DateTime.UtcNow - t.ToUniversalTime()).TotalSeconds;
        // -1 means unknown, so callers check >= 0 before using the age.
        return age < 0 ? -1 : age;
    }

    private static string RootHash()
    {
        uint h = 2166136261;
        // FNV-1a over the lowercased path, so different casings of one folder share one mutex
        // name. The uint arithmetic wraps, and the result is always 8 hex digits.
        foreach (var ch in root.ToLowerInvariant()) { h ^= ch; h *= 16777619; }
        return h.ToString("x8");
    }

    private static int Main(string[] args)
    {
        // Log and every state and folder path depend on root, so it is set first.
        root = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        var fwd = new List<string>();
        bool fromUpdater = false;
        for (int i = 0; i < args.Length; i++)
        {
            // The installer passes its pid so this relaunch waits for that
            // process to exit first.
            if (args[i] == "--wait-pid" && i + 1 < args.Length)
            {
                i++;
                fromUpdater = true;
                int pid;
                // A missing or non-numeric pid still marks the launch as coming from the updater.
                // The wait ends after 40 s whether or not that process has exited.
                if (int.TryParse(args[i], out pid)) { try { Process.GetProcessById(pid).WaitForExit(40000); } catch { } }
            }
            else fwd.Add(args[i]);
        }
        // One supervisor per install folder.
        Mutex mtx = null; bool owns = false;
        try
        {
            mtx = new Mutex(false, "Local\\YFAgentLauncher-" + RootHash());
            // A relaunch requested by the installer waits for its predecessor
            // to exit instead of exiting itself, so the update always lands.
            try { owns = mtx.WaitOne(fromUpdater ? 60000 : 0); }
            catch (AbandonedMutexException) { owns = true; }
            if (!owns && !fromUpdater) { Log("another launcher is supervising this install: not starting a second app"); return 0; }
            // Without ownership, the finally block in Main never releases the mutex.
            if (!owns) Log("supervisor mutex still held after 60 s: proceeding with the update relaunch");
        }
        catch (Exception e) { Log("mutex unavailable: " + e.Message); }
        try
        {
            return Run(fwd);
        }
        finally
        {
            if (owns && mtx != null) { try { mtx.ReleaseMutex(); } catch { } }
        }
    }

    private static int Run(List<string> fwd)
    {
        var js = new JavaScriptSerializer();
        int backoffStep = 0;
        // Set when a promoted version keeps crashing and there is nothing to
        // fall back to: that version is then restarted with backoff.
        bool forceRetry = false; string retryVersion = null;

        // Each pass rereads state and folders because the app may have changed them during its
        // run.
        for (int guard = 0; guard < 100000; guard++)
        {
            var s = ReadState(js);
            // An unreadable state file is left as it is: this pass runs on an empty state and saves
            // nothing.
            bool unreadable = s == null;
            if (unreadable) s = new Dictionary<string, object>();
            var verified = VerifiedVersions();
            var banned = BannedSet(s);
            Func<string, bool> usable = (v) => v != null && verified.Contains(v) && !banned.Contains(v);
            var pending = Str(s, "pending");
            var current = Str(s, "current");
            var previous = Str(s, "previous");
            var attempts = Int(s, "attempts");

            string chosen;
            bool isPending = false;

            if (usable(pending) && attempts < MaxAttempts)
            {
                chosen = pending;
                isPending = true;
            }
            else
            {
                // A pending version that no longer verifies or is banned is
                // skipped. One that used up its attempts is banned.
                if (pending != null && attempts >= MaxAttempts)
                {
                    Ban(s, pending, "launcher");
                    s["pending"] = null; s["attempts"] = 0;
                    // Also added locally so the fallback chain below cannot pick the version just
                    // banned in this pass.
                    banned.Add(pending);
                    Log("pending " + pending + " exhausted " + attempts + " launches without ack: banned");
                }
                if (usable(current)) chosen = current;
                else if (usable(previous)) chosen = previous;
                else
                {
                    // Last resort: the newest verified, non-banned version.
                    var list = verified.Where((v) => !banned.Contains(v)).ToList();
                    list.Sort(Cmp);
                    chosen = list.Count > 0 ? list[list.Count - 1] : null;
                }
            }

            if (chosen == null)
            {
                Log("no verified version folder to start");
                return 3;
            }

            // Retry mode lasts only while the same version keeps being chosen; any other choice
            // ends it.
            if (forceRetry && chosen != retryVersion) forceRetry = false;

            var promAge = PromotedAgeSec(s);
            int probationMs = ProbationMs();
            bool probation =
                !isPending &&
                probationMs > 0 &&
                chosen == current &&
                promAge >= 0 &&
                promAge * 1000 < probationMs;
            string nonce = Guid.NewGuid().ToString("N");
            // Saved before the start so the state file already holds the nonce the child receives
            // in YF_SXS_NONCE.
            s["nonce"] = nonce;
            // The attempt is counted and saved before the start, so a launch that never reaches
            // the exit check still uses one of MaxAttempts.
            if (isPending) s["attempts"] = attempts + 1;
            if (!unreadable) SaveState(js, s);
            var dir = Path.Combine(root, "app-" + chosen);
            var psi = new ProcessStartInfo(Path.Combine(dir, ExeName)) { WorkingDirectory = dir, UseShellExecute = false };
            psi.Arguments = string.Join(" ", fwd.Select(QuoteArg).ToArray());
            psi.EnvironmentVariables["YF_SXS_ROOT"] = root;
            psi.EnvironmentVariables["YF_SXS_VERSION"] = chosen;
            psi.EnvironmentVariables["YF_SXS_NONCE"] = nonce;
            Process proc;
            try
            {
                proc = Process.Start(psi);
                Log("started " + chosen + (isPending ? " (pending, attempt " + (attempts + 1) + ")" : probation ? " (probation)" : forceRetry ? " (retry)" : ""));
            }
            catch (Exception e)
            {
                Log("start failed: " + e.Message);
                return 4;   // start failure: do not fall back
            }

            int timeoutMs = 0;
            if (isPending) timeoutMs = SuperviseMs();
            else if (forceRetry) timeoutMs = probationMs > 0 ? probationMs : 120000;
            else if (probation) timeoutMs = Math.Max(Math.Min(20000, probationMs), (int)(probationMs - promAge * 1000));
            // Zero means no supervision, either a plain launch or YF_SXS_SUPERVISE_SEC=0: the
            // launcher exits and the app keeps running.
            if (timeoutMs <= 0 || proc == null) return 0;

            if (!proc.WaitForExit(timeoutMs)) return 0;   // timeout: hand off

            s = ReadState(js);
            // State for a different launch (another actor replaced it): stop
            // supervising and hand off, never fight over the marker.
            if (s == null || Str(s, "nonce") != nonce) return 0;
            // A clean quit marks THIS launch (nonce-scoped): hand off.
            if (Str(s, "cleanExitNonce") == nonce) return 0;
            var stillPending = Str(s, "pending");
            // A different pending version was set during this run; that update belongs to another
            // launch, so hand off.
            if (stillPending != null && stillPending != chosen) return 0;

            if (stillPending == chosen)
            {
                // Exited while still pending: the update failed, it is banned
                // and the last good version is started.
                Ban(s, chosen, "launcher-crash");
                s["pending"] = null; s["attempts"] = 0;
                SaveState(js, s);
                Log("pending " + chosen + " exited (code " + proc.ExitCode + ") before it was promoted: banned, starting the last good version");
            }
            else if (forceRetry)
            {
                // backoffStep only grows on this path and is never reset in this process, so
                // successive retries wait 2, 5, 10, 20, 30, then 60 units.
                int waitMs = Backoff(backoffStep++);
                Log("retry " + chosen + " exited (code " + proc.ExitCode + "), no fallback: restarting in " + waitMs + " ms");
                Thread.Sleep(waitMs);
            }
            else
            {
                // A launch that was pending and is now current was promoted
                // during this run, so it counts as inside probation whatever
                // promotedAt says.
                var promAge2 = PromotedAgeSec(s);
                bool justPromoted = isPending && Str(s, "current") == chosen;
                bool inProbation =
                    Str(s, "current") == chosen &&
                    probationMs > 0 &&
                    ((promAge2 >= 0 && promAge2 * 1000 < probationMs + timeoutMs) || justPromoted);
                if (!inProbation)
                {
                    // Too long: a real run, the user owns the version.
                    return 0;
                }
                // Restarts the probation window from now when its start is unknown or the
                // promotion happened during this run.
                if (promAge2 < 0 || justPromoted)
                    s["promotedAt"] = DateTime.UtcNow.ToString("o");
                int crashes = Int(s, "probationCrashes") + 1;
                s["probationCrashes"] = crashes;
                // With MaxProbationCrashes = 2, the first probation crash restarts after
                // Backoff(0) and the second leads to a fallback or to retry mode.
                if (crashes < MaxProbationCrashes)
                {
                    SaveState(js, s);
                    Log("promoted " + chosen + " exited (code " + proc.ExitCode + ") inside probation, crash " + crashes + "/" + MaxProbationCrashes + ": restarting");
                    Thread.Sleep(Backoff(0));
                }
                else
                {
                    var banned2 = BannedSet(s);
                    // The crashed version is never picked as its own fallback.
                    banned2.Add(chosen);
                    var verified2 = VerifiedVersions();
                    var prev = Str(s, "previous");
                    // A previous that is unset, is the crashed version, no longer verifies or is
                    // banned is replaced by the newest remaining verified version.
                    if (prev == null || prev == chosen || !verified2.Contains(prev) || banned2.Contains(prev))
                    {
                        var list = verified2.Where((v) => !banned2.Contains(v)).ToList();
                        list.Sort(Cmp);
                        prev = list.Count > 0 ? list[list.Count - 1] : null;
                    }
                    if (prev == null)
                    {
                        // Nothing to fall back to: restart the promoted version
                        // with backoff.
                        s["probationCrashes"] = 0;
                        SaveState(js, s);
                        forceRetry = true; retryVersion = chosen;
                        Log("promoted " + chosen + " crashed " + crashes + " times and there is no other version: retrying with backoff");
                    }
                    else
                    {
                        Ban(s, chosen, "launcher-probation");
                        // previous is cleared, so if prev fails later the chain falls to the
                        // newest verified, non-banned version.
                        s["current"] = prev; s["previous"] = null;
                        // A plain transition back to the last good version:
                        // the pending state is cleared rather than relabelled.
                        s["pending"] = null; s["attempts"] = 0;
                        s["promotedAt"] = null; s["probationCrashes"] = 0;
                        SaveState(js, s);
                        Log("promoted " + chosen + " crashed " + crashes + " times inside probation: banned, back to " + prev);
                    }
                }
            }
        }
        return 0;
    }

    // 2, 5, 10, 20, 30, 60 units between restarts (YF_SXS_BACKOFF_UNIT_MS
    // sets the unit; default 1000 ms).
    private static int Backoff(int step)
    {
        int[] steps = { 2, 5, 10, 20, 30, 60 };
        int unit;
        if (!int.TryParse(Environment.GetEnvironmentVariable("YF_SXS_BACKOFF_UNIT_MS"), out unit) || unit < 0) unit = 1000;
        // Steps past the table repeat 60 units. A unit of 0 makes restarts immediate.
        return steps[Math.Min(step, steps.Length - 1)] * unit;
    }

    // YF_SXS_PROBATION_SEC: how long a version is "new" after a promotion.
    // Default: 120 s.
    private static int ProbationMs()
    {
        int sec;
        if (!int.TryParse(Environment.GetEnvironmentVariable("YF_SXS_PROBATION_SEC"), out sec) || sec < 0) return 120000;
        // 0 disables probation. A negative or unparsable value gives 120 s.
        return sec * 1000;
    }

    // How long an unacknowledged pending launch is watched before the
    // launcher hands off (YF_SXS_SUPERVISE_SEC).
    private static int SuperviseMs()
    {
        int sec;
        if (!int.TryParse(Environment.GetEnvironmentVariable("YF_SXS_SUPERVISE_SEC"), out sec) || sec < 0) return 120000;
        // 0 disables watching of pending launches. A negative or unparsable value gives 120 s.
        return sec * 1000;
    }
}
