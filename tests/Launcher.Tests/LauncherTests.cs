/*
 * Runs the native launcher end to end in throwaway install roots and checks its exit code,
 * launcher.log, sxs-state.json and the app's start log. InstallRoot builds a fresh temp folder
 * through stubs/setup.sh, starts the launcher with short supervision and backoff settings, and
 * reads and writes the state file and each version's plan file. Each test sets state and plans
 * first, then launches, then reads results, because the launcher reads the state and the app reads
 * its plan when they start. Bans filters the state's bad list by the actor recorded in each entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// An install root laid out by stubs/setup.sh, in which the native launcher is started as a user starts it.
public sealed class InstallRoot : IDisposable
{
    /// <summary>
    /// Single throws unless exactly one RepoRoot metadata attribute exists, which fails the type's
    /// initialization.
    /// </summary>
    private static readonly string Repo = typeof(InstallRoot).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single((a) => a.Key == "RepoRoot").Value;
    /// <summary>
    /// A new GUID per instance keeps each test in its own root.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "sxs-" + Guid.NewGuid().ToString("N"));

    public InstallRoot(params string[] versions)
    {
        // The script path and root are quoted but the versions are not, so each version must be
        // free of spaces.
        var setup = Process.Start("bash", "\"" + Path.Combine(Repo, "stubs", "setup.sh") + "\" \"" + Dir + "\" " + string.Join(" ", versions));
        setup.WaitForExit();
        Assert.Equal(0, setup.ExitCode);
    }

    public Process Begin(string args)
    {
        // UseShellExecute must be false for the EnvironmentVariables below to reach the child.
        var psi = new ProcessStartInfo(Path.Combine(Dir, "Launcher"), args) { UseShellExecute = false };
        // A 1 second supervise window and a 1 ms backoff unit keep the crash and retry tests
        // short; the "restarting in 2 ms" and "5 ms" log lines in
        // NoFallbackRetriesWithGrowingWaits are measured in this unit.
        psi.EnvironmentVariables["YF_SXS_SUPERVISE_SEC"] = "1";
        psi.EnvironmentVariables["YF_SXS_BACKOFF_UNIT_MS"] = "1";
        return Process.Start(psi);
    }

    public int Launch(string args = "")
    {
        var p = Begin(args);
        Assert.True(p.WaitForExit(60000), "the launcher did not exit");
        return p.ExitCode;
    }

    public string Log { get { return File.ReadAllText(Path.Combine(Dir, "launcher.log")); } }

    // The stand-in app's log once it has at least `lines` lines: "VERSION NONCE [arg]...", a line a start.
    public string[] AppLog(int lines)
    {
        var path = Path.Combine(Dir, "app.log");
        // Polls every 50 ms, up to 200 times (about 10 seconds), because the app may still be
        // writing after the launcher has exited; on timeout it returns what is there, and a
        // missing file makes ReadAllLines throw.
        for (int i = 0; i < 200 && (!File.Exists(path) || File.ReadAllLines(path).Length < lines); i++) Thread.Sleep(50);
        return File.ReadAllLines(path);
    }

    public Dictionary<string, object> State
    {
        // JavaScriptSerializer gives JSON objects as Dictionary<string, object> and arrays as
        // ArrayList, which Bans relies on.
        get { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Dir, "sxs-state.json"))); }
        set { File.WriteAllText(Path.Combine(Dir, "sxs-state.json"), new JavaScriptSerializer().Serialize(value)); }
    }

    // JSON written with single quotes; "NOW" stands for the current time.
    public void SetState(string json)
    {
        // Example: "{'current':'2.0.0','promotedAt':'NOW'}" becomes valid JSON with promotedAt set
        // to the current UTC time in round-trip "o" format. Any single quote inside a value also
        // becomes a double quote.
        File.WriteAllText(Path.Combine(Dir, "sxs-state.json"), json.Replace('\'', '"').Replace("NOW", DateTime.UtcNow.ToString("o")));
    }

    public void Plan(string version, params string[] lines)
    {
        // One line per start of that version, the last repeating: "crash", "quit" crashes on the
        // first start and quits cleanly on every later one.
        File.WriteAllLines(Path.Combine(Dir, "app-" + version, "plan"), lines);
    }

    public void Dispose()
    {
        // Other exceptions, such as UnauthorizedAccessException, still propagate.
        try { Directory.Delete(Dir, true); } catch (IOException) { /* an app still running may write into it */ }
    }
}

public class LauncherTests
{
    private static string[] Bans(Dictionary<string, object> s, string by)
    {
        // A missing bad key means no bans; an entry without a by key makes the indexer throw.
        return (s.ContainsKey("bad") ? (ArrayList)s["bad"] : new ArrayList()).Cast<Dictionary<string, object>>()
            .Where((e) => (string)e["by"] == by).Select((e) => (string)e["version"]).ToArray();
    }

    [Fact]
    public void NoCandidateExits3()
    {
        // app-1.0 is no semver; app-1.0.0 lacks the verification marker.
        using (var root = new InstallRoot("1.0.0", "1.0"))
        {
            // With the marker gone 1.0.0 is unverified and 1.0 is not semver, so nothing qualifies
            // and the exit is 3; the absent app.log shows nothing was started.
            File.Delete(Path.Combine(root.Dir, "app-1.0.0", ".sxs-verified.json"));
            Assert.Equal(3, root.Launch());
            Assert.Contains("no verified version folder to start", root.Log);
            Assert.False(File.Exists(Path.Combine(root.Dir, "app.log")));
        }
    }

    [Fact]
    public void PlainStartRunsNewestWithArgumentsAndNonce()
    {
        using (var root = new InstallRoot("1.2.0-rc.1", "1.2.0", "1.10.0"))
        {
            // The quoted "b c" arrives as one argument, [b c], and the nonce the app got must
            // equal the one in state.
            Assert.Equal(0, root.Launch("a \"b c\" d"));
            Assert.Contains("started 1.10.0", root.Log);
            // 1.10.0 beats 1.2.0 numerically, not as text, and 1.2.0-rc.1 ranks below 1.2.0.
            Assert.Equal(new[] { "1.10.0 " + root.State["nonce"] + " [a] [b c] [d]" }, root.AppLog(1));
        }
    }

    /// <summary>
    /// Semver cases: numeric identifiers compare as numbers (rc.10 over rc.9), numeric ranks below
    /// alphanumeric (alpha over 1, 2-next over 10), and a longer list wins when the shared part is
    /// equal (a.1 over a). State cases: current wins over newer folders, a banned or missing
    /// current falls back to previous, and when both are banned the remaining version starts.
    /// </summary>
    [Theory]
    [InlineData("1.0.0-rc.9 1.0.0-rc.10", null, "1.0.0-rc.10")]
    [InlineData("1.0.0-alpha 1.0.0-1", null, "1.0.0-alpha")]
    [InlineData("1.0.0-a.1 1.0.0-a", null, "1.0.0-a.1")]
    [InlineData("1.0.0-184.2-next 1.0.0-184.10", null, "1.0.0-184.2-next")]
    [InlineData("1.0.0 2.0.0", "{'current':'1.0.0'}", "1.0.0")]
    [InlineData("1.0.0 2.0.0 3.0.0", "{'current':'3.0.0','previous':'1.0.0','bad':[{'version':'3.0.0'}]}", "1.0.0")]
    [InlineData("1.0.0 2.0.0", "{'current':'9.0.0','previous':'1.0.0'}", "1.0.0")]
    [InlineData("1.0.0 2.0.0 3.0.0", "{'current':'3.0.0','previous':'2.0.0','bad':[{'version':'3.0.0'},{'version':'2.0.0'}]}", "1.0.0")]
    public void PlainStartPicksByChainAndSemver(string versions, string state, string expected)
    {
        using (var root = new InstallRoot(versions.Split(' ')))
        {
            if (state != null) root.SetState(state);
            Assert.Equal(0, root.Launch());
            Assert.StartsWith(expected + " ", root.AppLog(1).Single());
        }
    }

    // A state file that the user's launcher cannot read is left as it is. Root reads any file, so as root
    // the launcher runs as nobody.
    [Fact]
    public void UnreadableStateIsNotOverwritten()
    {
        using (var root = new InstallRoot("1.0.0"))
        {
            root.SetState("{'current':'1.0.0','previous':'0.9.0','bad':[{'version':'0.9.0'}]}");
            var state = Path.Combine(root.Dir, "sxs-state.json");
            var before = File.ReadAllText(state);
            // Mode 000 on the state file makes it unreadable, and 777 on the root lets a non-root
            // launcher and app still write there.
            Process.Start("chmod", "000 \"" + state + "\"").WaitForExit();
            Process.Start("chmod", "777 \"" + root.Dir + "\"").WaitForExit();
            var launcher = Path.Combine(root.Dir, "Launcher");
            var p = Environment.UserName == "root" ? Process.Start("setpriv", "--reuid=65534 --regid=65534 --clear-groups \"" + launcher + "\"") : Process.Start(launcher);
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
            Assert.StartsWith("1.0.0 ", root.AppLog(1).Single());
            // The state bytes must be unchanged after the run.
            Assert.Equal(before, File.ReadAllText(state));
        }
    }

    [Fact]
    public void StartFailureExits4WithoutFallback()
    {
        using (var root = new InstallRoot("1.0.0", "2.0.0"))
        {
            // Replacing the executable with text makes the start fail; exit 4 and no app.log show
            // 1.0.0 was not tried instead.
            var exe = Directory.GetFiles(Path.Combine(root.Dir, "app-2.0.0"), "*.exe").Single();
            File.Delete(exe);
            File.WriteAllText(exe, "not a program");
            Assert.Equal(4, root.Launch());
            Assert.Contains("start failed", root.Log);
            Assert.False(File.Exists(Path.Combine(root.Dir, "app.log")));
        }
    }

    [Fact]
    public void PendingPromotedIsHandedOffWhileRunning()
    {
        using (var root = new InstallRoot("1.0.0", "2.0.0"))
        {
            root.SetState("{'current':'1.0.0','pending':'2.0.0'}");
            // "ack 3000" promotes 2.0.0 and keeps running past the 1 second supervise window, and
            // the launcher exits 0 without a second start.
            root.Plan("2.0.0", "ack 3000");
            Assert.Equal(0, root.Launch());
            Assert.Contains("started 2.0.0 (pending, attempt 1)", root.Log);
            var s = root.State;
            Assert.Equal("2.0.0", s["current"]);
            Assert.Equal("1.0.0", s["previous"]);
            Assert.Null(s["pending"]);
            Assert.Single(root.AppLog(1));
        }
    }

    [Fact]
    public void PendingThatCrashesIsBannedAndLastGoodStarted()
    {
        using (var root = new InstallRoot("1.0.0", "2.0.0"))
        {
            root.SetState("{'current':'1.0.0','pending':'2.0.0'}");
            // The crash exits 1 before any ack, so 2.0.0 is banned by launcher-crash, pending is
            // cleared and 1.0.0 is started second.
            root.Plan("2.0.0", "crash");
            Assert.Equal(0, root.Launch());
            Assert.Equal(new[] { "2.0.0" }, Bans(root.State, "launcher-crash"));
            Assert.Null(root.State["pending"]);
            Assert.Equal(new[] { "2.0.0", "1.0.0" }, root.AppLog(2).Select((l) => l.Split(' ')[0]));
        }
    }

    [Fact]
    public void PendingWithAttemptsUsedUpIsBannedUnstarted()
    {
        using (var root = new InstallRoot("1.0.0", "2.0.0"))
        {
            // Two attempts already count as used up: 2.0.0 is banned by "launcher" without being
            // started.
            root.SetState("{'current':'1.0.0','pending':'2.0.0','attempts':2}");
            Assert.Equal(0, root.Launch());
            Assert.Equal(new[] { "2.0.0" }, Bans(root.State, "launcher"));
            Assert.StartsWith("1.0.0 ", root.AppLog(1).Single());
        }
    }

    [Fact]
    public void ProbationCrashesTwiceThenFallsBackToPrevious()
    {
        using (var root = new InstallRoot("1.0.0", "2.0.0"))
        {
            // A fresh promotedAt puts 2.0.0 on probation; the repeated crash line makes it crash
            // twice, after which it is banned, 1.0.0 becomes current and previous is cleared.
            root.SetState("{'current':'2.0.0','previous':'1.0.0','promotedAt':'NOW'}");
            root.Plan("2.0.0", "crash");
            Assert.Equal(0, root.Launch());
            var s = root.State;
            Assert.Equal(new[] { "2.0.0" }, Bans(s, "launcher-probation"));
            Assert.Equal("1.0.0", s["current"]);
            Assert.Null(s["previous"]);
            Assert.Equal(new[] { "2.0.0", "2.0.0", "1.0.0" }, root.AppLog(3).Select((l) => l.Split(' ')[0]));
        }
    }

    [Fact]
    public void ProbationCrashThenCleanQuitKeepsVersion()
    {
        using (var root = new InstallRoot("1.0.0", "2.0.0"))
        {
            root.SetState("{'current':'2.0.0','previous':'1.0.0','promotedAt':'NOW'}");
            // The second start quits cleanly and writes cleanExitNonce, so the single crash leads
            // to no ban.
            root.Plan("2.0.0", "crash", "quit");
            Assert.Equal(0, root.Launch());
            var s = root.State;
            Assert.False(s.ContainsKey("bad"));
            Assert.Equal("2.0.0", s["current"]);
            Assert.Equal(2, root.AppLog(2).Length);
        }
    }

    [Fact]
    public void NoFallbackRetriesWithGrowingWaits()
    {
        using (var root = new InstallRoot("1.0.0"))
        {
            root.SetState("{'current':'1.0.0','promotedAt':'NOW'}");
            // With no other version, four crashes are retried with growing waits and the fifth
            // start quits; no ban is recorded.
            root.Plan("1.0.0", "crash", "crash", "crash", "crash", "quit");
            Assert.Equal(0, root.Launch());
            Assert.Contains("no other version: retrying with backoff", root.Log);
            Assert.Contains("restarting in 2 ms", root.Log);
            Assert.Contains("restarting in 5 ms", root.Log);
            Assert.False(root.State.ContainsKey("bad"));
            Assert.Equal(5, root.AppLog(5).Length);
        }
    }

    // Another actor changes the state while a probation run is watched: the launcher hands off.
    [Theory]
    [InlineData("nonce", "other")]
    [InlineData("pending", "3.0.0")]
    public void ChangedStateEndsSupervision(string key, string value)
    {
        using (var root = new InstallRoot("1.0.0", "2.0.0"))
        {
            root.SetState("{'current':'2.0.0','previous':'1.0.0','promotedAt':'NOW'}");
            // The 2000 ms wait before the crash leaves time to change the state during
            // supervision.
            root.Plan("2.0.0", "2000 crash");
            var launcher = root.Begin("");
            // Waiting for the first start makes sure the change lands while the app runs.
            root.AppLog(1);
            var s = root.State;
            s[key] = value;
            root.State = s;
            Assert.True(launcher.WaitForExit(60000));
            Assert.Equal(0, launcher.ExitCode);
            // No probationCrashes and one start show the launcher handed off instead of counting
            // the crash or restarting.
            Assert.False(root.State.ContainsKey("probationCrashes"));
            Assert.Single(root.AppLog(1));
        }
    }

    [Fact]
    public void WaitPidIsNotForwarded()
    {
        using (var root = new InstallRoot("1.0.0"))
        {
            // A finished process gives a --wait-pid that is already gone, so the launcher need not
            // wait; only x must reach the app.
            var gone = Process.Start("true");
            gone.WaitForExit();
            Assert.Equal(0, root.Launch("--wait-pid " + gone.Id + " x"));
            Assert.Equal("1.0.0 " + root.State["nonce"] + " [x]", root.AppLog(1).Single());
        }
    }
}
