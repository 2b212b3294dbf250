/*
 * Tests the parts below the driver directly, with no running driver. These are the MiniJson
 * reader, the IcModel object store, and the licensing helpers: the trial gate, presence records,
 * wake requests and acknowledgements, the heartbeat, and the log. The licensing tests write into
 * both cache folders in Dirs and delete the files they make. They use product numbers 9901 and
 * 9902.
 */
using CyteVo.Licensing;
using Xunit;

namespace TorvaNex.Tests;

public class ProtocolTests
{
    [Fact]
    public void MiniJson_reads_a_controller_message_and_rejects_bad_text()
    {
        object msg = MiniJson.Parse("{\"command\":\"NotifyList\",\"messageID\":\"m1\",\"objectList\":[{\"objnam\":\"B1101\"," +
            "\"params\":{\"LOTMP\":82.5,\"ok\":true,\"none\":null,\"name\":\"a\\\"b\\u00b0\"}," +
            "\"changes\":[{\"objnam\":\"C0001\",\"params\":{\"STATUS\":\"ON\"}}]}]}");
        Assert.Equal("m1", MiniJson.GetString(msg, "messageID"));
        object body = MiniJson.GetArray(msg, "objectList")[0];
        Dictionary<string, object> ps = MiniJson.AsObject(MiniJson.Get(body, "params"));
        // Numbers come back as double and true as bool.
        Assert.Equal(82.5, ps["LOTMP"]);
        Assert.Equal(true, ps["ok"]);
        Assert.Null(ps["none"]);
        Assert.Equal("a\"b\u00b0", ps["name"]);
        // GetString gives null for a value that is not a string instead of converting it. GetArray
        // gives null for a missing key.
        Assert.Null(MiniJson.GetString(ps, "LOTMP"));
        Assert.Null(MiniJson.GetArray(msg, "missing"));
        Assert.Equal("ON", MiniJson.GetString(MiniJson.Get(MiniJson.GetArray(body, "changes")[0], "params"), "STATUS"));
        // The inputs are a truncated object, a trailing comma, text after the value, an
        // unterminated string and a cut-off literal. Each must throw FormatException.
        foreach (string bad in new[] { "{\"a\":", "[1,]", "{} x", "\"open", "tru" })
            Assert.Throws<FormatException>(() => MiniJson.Parse(bad));
    }

    [Fact]
    public void Model_pins_the_type_leaves_values_named_as_their_key_and_walks_changes()
    {
        IcModel m = new IcModel();
        // Given a type, Ingest pins OBJTYP on each object. It returns true when anything changed,
        // and numbers are stored as text, so 78 becomes "78".
        Assert.True(m.Ingest(MiniJson.Parse("[{\"objnam\":\"B1101\",\"params\":{\"HTSRC\":\"H0001\",\"TEMP\":78}}]"), "BODY"));
        // In this message HTSRC's value is its own key. The test expects that value to be ignored,
        // so H0001 stays, and the nested changes still apply to C0001.
        string second = "[{\"objnam\":\"B1101\",\"params\":{\"HTSRC\":\"HTSRC\"},\"changes\":[{\"objnam\":\"C0001\",\"params\":{\"STATUS\":\"ON\"}}]}]";
        Assert.True(m.Ingest(MiniJson.Parse(second)));
        Assert.Equal("BODY", m.GetParam("B1101", "OBJTYP"));
        Assert.Equal("H0001", m.GetParam("B1101", "HTSRC"));
        Assert.Equal("78", m.GetParam("B1101", "TEMP"));
        Assert.Equal("ON", m.GetParam("C0001", "STATUS"));
        // Ingesting the same message again changes nothing and returns false.
        Assert.False(m.Ingest(MiniJson.Parse(second)));
        // An OBJTYP in params cannot override the pinned type. Nothing changes, so the result is
        // false.
        Assert.False(m.Ingest(MiniJson.Parse("[{\"objnam\":\"B1101\",\"params\":{\"OBJTYP\":\"CIRCUIT\"}}]"), "BODY"));
        Assert.Equal("BODY", m.GetParam("B1101", "OBJTYP"));
    }
}

public class LicensingTests
{
    static readonly string[] Dirs = { "/ftp/.config/sysdata/cache", "/temp/sysdata/cache" };

    [Fact]
    public void Gate_allows_a_new_trial_and_refuses_one_31_days_old()
    {
        // flips counts calls to the gate's callback.
        int flips = 0;
        using (new TrialRecord(null))
        using (FfGate gate = new FfGate(1, () => flips++, "test"))
        {
            gate.Start();
            Assert.True(gate.Allowed);
            Assert.Equal(1, flips);
        }
        using (new TrialRecord(31))
        using (FfGate gate = new FfGate(1, () => flips++, "test"))
        {
            gate.Start();
            Assert.False(gate.Allowed);
            // flips is still 1, so the refused gate never called the callback.
            Assert.Equal(1, flips);
        }
    }

    [Fact]
    public void Presence_round_trips()
    {
        // The pipe in the status comes back as a space.
        FfWake.Present(9902, true, "2.1", "ok|fine");
        PresentDriver p = FfWake.ReadPresent(TimeSpan.FromMinutes(1)).Single(d => d.Product == 9902);
        Assert.True(p.Licensed);
        Assert.Equal("2.1", p.Version);
        Assert.Equal("ok fine", p.Status);
        foreach (string dir in Dirs) File.Delete(Path.Combine(dir, "px", "9902.dat"));
    }

    [Fact]
    public void Wake_request_and_ack_round_trip()
    {
        // Request returns one result for each folder it writes, and every result must be "written
        // and read back OK".
        Assert.All(FfWake.Request("test|driver"), s => Assert.Equal("written and read back OK", s));
        WakeRequest request = FfWake.ReadRequest();
        Assert.Equal("test driver", request.Driver);
        DateTime until = DateTime.UtcNow.AddMinutes(5);
        // The acknowledgement echoes the request's ticks, and its fast-until time must come back
        // to the exact tick.
        FfWake.WriteAck(request.Ticks, until);
        WakeAck ack = FfWake.ReadAck();
        Assert.Equal(request.Ticks, ack.RequestTicks);
        Assert.Equal(until.Ticks, ack.FastUntilTicks);
    }

    [Fact]
    public void Beat_shows_the_manager_alive()
    {
        FfWake.Beat();
        Assert.True(FfWake.ManagerAlive(TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public void Log_drops_a_repeat_within_a_minute_and_reads_back()
    {
        const int product = 9901;
        string[] files = Dirs.Select(d => Path.Combine(d, "lg", product + ".dat")).ToArray();
        foreach (string f in files) File.Delete(f);
        // The second identical line within a minute is dropped. The newline in the third line
        // becomes a space.
        FfLog.Write(product, "test", "same line");
        FfLog.Write(product, "test", "same line");
        FfLog.Write(product, "test", "other\nline");
        FfLog.Connection(product, "test", "probe", "refused");
        // Only three lines are expected, because the repeat was dropped. Until waits for them to
        // appear.
        Rig.Until(() => FfLog.ReadAll(10)[product].Count == 3);
        List<string> lines = FfLog.ReadAll(10)[product];
        Assert.EndsWith(" UTC | test | same line", lines[0]);
        Assert.EndsWith(" | test | other line", lines[1]);
        Assert.Contains("| test | CONNECTION PROBLEM: probe: refused | internet: ", lines[2]);
        // Both copies hold more than the tail: the larger one, not the first folder's, is read.
        File.WriteAllLines(files[0], new[] { "old 1", "old 2", "old 3" });
        File.WriteAllLines(files[1], new[] { "new 1", "new 2", "new 3", "new 4" });
        Assert.Equal(new[] { "new 2", "new 3", "new 4" }, FfLog.ReadAll(3)[product]);
        foreach (string f in files) File.Delete(f);
    }
}
