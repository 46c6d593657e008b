/*
 * Shared helpers for the tests: temp directories and databases, an engine bound to the test LAN,
 * free loopback ports, stub state files and running commands. TestLan builds the namespace network
 * once as the "lan" collection fixture and exposes switches for host links and the bridge's
 * default route. Parallel test runs are turned off because the tests share this network and static
 * settings such as AppPaths.OverrideRoot.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MrezhovaKarta.Core;
using MrezhovaKarta.Core.Storage;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MrezhovaKarta.Tests;

static class TestEnv
{
    public static string TempDir()
    {
        // Each call gets its own directory under the system temp path, named from the first 8 hex
        // digits of a new GUID.
        var d = Path.Combine(Path.GetTempPath(), "mk-tests", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    public static Db NewDb() => new(Path.Combine(TempDir(), "t.db"));

    /// <summary>An engine that scans only the test LAN's bridge and asks DNS on loopback.</summary>
    public static Engine LanEngine(Db? db = null)
    {
        var e = new Engine(db ?? NewDb());
        e.AdapterName = TestLan.Bridge;
        e.DnsServer = "127.0.0.1";
        return e;
    }

    /// <summary>
    /// Binding port 0 makes the OS pick a free port. The listener is stopped so the caller can bind
    /// that port itself.
    /// </summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public static string StateFile(string json)
    {
        var f = Path.Combine(TempDir(), "state.json");
        File.WriteAllText(f, json);
        return f;
    }

    /// <summary>
    /// Stdout is read in full before stderr. A non-zero exit code throws, with the command line and
    /// its combined output in the message.
    /// </summary>
    public static string Run(string file, params string[] args)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {string.Join(" ", args)}: {o}");
        return o;
    }
}

/// <summary>The test LAN: three network namespaces on a bridge of their own (10.213.0.0/29), made idempotently as root.
/// Host i is 10.213.0.(i+1) with MAC 4C:5E:0C:00:00:0i; host 3 starts down.</summary>
public sealed class TestLan
{
    public const string Bridge = "mkbr0";
    public static string Ip(int i) => $"10.213.0.{i + 1}";
    /// <summary>
    /// The index is written as one digit after "0", so it matches the namespace script only for
    /// hosts 1–9.
    /// </summary>
    public static string Mac(int i) => $"4C:5E:0C:00:00:0{i}";

    public TestLan()
    {
        TestEnv.Run("bash", "-ec", """
            ip link show mkbr0 >/dev/null 2>&1 || ip link add mkbr0 type bridge
            ip addr replace 10.213.0.1/29 dev mkbr0
            ip link show mkanc >/dev/null 2>&1 || { ip link add mkanc type veth peer name mkancp; ip link set mkancp up; ip link set mkanc master mkbr0 up; } # keeps the bridge up
            ip link set mkbr0 up
            for i in 1 2 3; do
              ip netns list | grep -qw mkh$i || ip netns add mkh$i
              ip link show mkv$i >/dev/null 2>&1 || { ip link add mkv$i type veth peer name eth0 netns mkh$i; ip link set mkv$i master mkbr0 up; }
              ip -n mkh$i link set eth0 address 4c:5e:0c:00:00:0$i
              ip -n mkh$i addr replace 10.213.0.$((i+1))/29 dev eth0
              ip -n mkh$i link set lo up
            done
            """);
        // Starts each run from the same state whatever earlier runs left: hosts 1 and 2 up, host 3
        // down.
        Set(1, true); Set(2, true); Set(3, false);
    }

    /// <summary>Gives mkbr0 a default route via host i, below this machine's own (metric 4000); null takes it away.</summary>
    public static void Gateway(int? host) => TestEnv.Run("bash", "-c",
        host is int i ? $"ip route replace default via {Ip(i)} dev {Bridge} metric 4000" : $"ip route del default dev {Bridge} || true");

    /// <summary>
    /// Toggles only the namespace side of host's veth; the bridge side stays up.
    /// </summary>
    public static void Set(int host, bool up) => TestEnv.Run("ip", "-n", $"mkh{host}", "link", "set", "eth0", up ? "up" : "down");
}

/// <summary>
/// Tests in the "lan" collection share one TestLan, built before the first of them runs.
/// </summary>
[Xunit.CollectionDefinition("lan")]
public sealed class LanCollection : Xunit.ICollectionFixture<TestLan>;
