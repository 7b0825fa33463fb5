using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using FLBBTest;
using Microsoft.SPOT.Hardware;
using Stubs;
using Xunit;

// The controller's classes are static: the tests that share them run one at a time, in this collection
[Collection("controller")]
public class OptodeTests
{
    // The optode stand-in at ./COM4, with the port opened on it by Optode.init() and its wake-up received
    static readonly Lazy<OptodeDevice> optode = new Lazy<OptodeDevice>(() =>
    {
        // Built lazily, once for every test in the collection, so init() opens the port only once;
        // the first line the controller writes must be the bare wake-up.
        OptodeDevice device = new OptodeDevice("COM4");
        Optode.init();
        Assert.Equal(new[] { "" }, Received(device, 1));
        return device;
    });

    public static string[] Received(OptodeDevice device, int count)
    {
        string[] lines = new string[count];
        for (int i = 0; i < count; i++)
            Assert.True(device.Received.TryTake(out lines[i], 10000), "the optode received no line " + i);
        return lines;
    }

    // Dequeues Program.sQueue's records, as text, up to the first that starts with start
    public static List<string> RecordsUntil(string start)
    {
        List<string> records = new List<string>();
        Stopwatch waited = Stopwatch.StartNew();
        while (records.Count == 0 || !records[^1].StartsWith(start))
        {
            Assert.True(waited.Elapsed.TotalSeconds < 20, "no record " + start + " after " + string.Join(" | ", records));
            if (Program.sQueue.Count == 0)
                Thread.Sleep(10);
            else
                records.Add(Encoding.UTF8.GetString(Program.sQueue.Dequeue().byteArray).TrimEnd('\0'));
        }
        return records;
    }

    [Fact]
    public void StartWakesTheOptodeAndPrintsPassesWhatItSendsAndItsGetAllAnswerAtPassSeven()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        OptodeDevice device = new OptodeDevice(Path.Combine(folder, "COM4"));
        // The controller runs in the temporary folder, so the COM4 it opens there is this test's
        // own link.
        ProcessStartInfo start = new ProcessStartInfo("dotnet", typeof(Program).Assembly.Location) { WorkingDirectory = folder, RedirectStandardOutput = true };
        List<string> lines = new List<string>();
        using (Process controller = Process.Start(start))
        using (new Timer(_ => controller.Kill(), null, 40000, Timeout.Infinite))
        {
            string line;
            while ((line = controller.StandardOutput.ReadLine()) != null && !line.EndsWith(" Optode #"))
            {
                lines.Add(line);
                // A line sent at pass one plays a line from the optode; the controller must print
                // it after a non-blank prefix.
                if (line == "Pass Number = 1")
                    device.Send("typed line");
            }
            lines.Add(line);
            controller.Kill();
        }
        Assert.Equal(new[] { "Started Program", "Queue count = 0", "Pass Number = 0" }, lines.Take(3));
        Assert.Equal(new[] { "", "get all" }, Received(device, 2));
        Assert.Contains(lines, l => Regex.IsMatch(l, @"^\S.* Optode typed line$"));
        // The get all answer is expected only from pass seven on, and the run must end on the
        // optode's "#".
        List<string> afterPassSeven = lines.SkipWhile(l => l != "Pass Number = 7").ToList();
        Assert.Contains(afterPassSeven, l => Regex.IsMatch(l, @"^\S.* Optode Enable Polled Mode\tno$"));
        Assert.Matches(@"^\S.* Optode #$", afterPassSeven[^1]);
    }

    [Fact]
    public void CommandsReachTheOptodeAndDoSampleQueuesItsHeaderBeforeTheSample()
    {
        OptodeDevice device = optode.Value;
        Program.pass();
        Program.poll();
        Program.save();
        Program.reset();
        Program.getAll();
        Optode.doSample();
        List<string> records = RecordsUntil("MEASUREMENT");
        Assert.Equal(new[] { "Set Passkey(1)", "set enable polled mode(yes)", "save", "reset", "get all", "", "Do Sample" }, Received(device, 7));
        Assert.Contains("Enable Polled Mode\tyes", records);
        // The index range puts the header before the last record, the MEASUREMENT line.
        Assert.InRange(records.IndexOf("Sending Optode Do Sample"), 0, records.Count - 2);
    }

    [Fact]
    public void WaitForResponseReturnsOneOnTheAnswerThenRetriesFourTimesAndFailsWithoutOne()
    {
        OptodeDevice device = optode.Value;
        Stopwatch waited = Stopwatch.StartNew();
        int answer = Optode.waitForResponse(Optode.commands.getAll);
        while (answer == 0 && waited.Elapsed.TotalSeconds < 10)
        {
            Thread.Sleep(10);
            answer = Optode.waitForResponse(Optode.commands.getAll);
        }
        Assert.Equal(1, answer);
        Assert.Equal(new[] { "get all" }, Received(device, 1));
        Assert.Equal("#", RecordsUntil("#")[^1]);

        // commands.none sends nothing: each call finds the 30 s timeout passed
        FieldInfo startTime = typeof(Optode).GetField("wfrStartTime", BindingFlags.NonPublic | BindingFlags.Static);
        for (int call = 1; call <= 8; call++)
        {
            // With the start 31 s back, every call times out: calls one to seven must return 0,
            // and the eighth must return -1 and queue the retries message.
            startTime.SetValue(null, Utility.GetMachineTime() - TimeSpan.FromSeconds(31));
            Assert.Equal(call < 8 ? 0 : -1, Optode.waitForResponse(Optode.commands.none));
        }
        Assert.Equal("Optode waitingForResponse expended all retries", RecordsUntil("Optode waitingForResponse")[^1]);
    }

    [Fact]
    public void AnOverLongLineIsCountedAndQueuedAsAnErrorAndTheNextLineStillComesThrough()
    {
        OptodeDevice device = optode.Value;
        FieldInfo errors = typeof(ErrorHandler).GetField("optodeEHErrors", BindingFlags.NonPublic | BindingFlags.Static);
        int errorsBefore = (int)errors.GetValue(null);
        // The 2100-character line must be queued as an error record and raise the error count by
        // exactly one, while the short line after it still arrives whole.
        device.Send(new string('x', 2100));
        device.Send("short line");
        List<string> records = RecordsUntil("short line");
        Assert.Contains(records, r => r.StartsWith("Errorxxx"));
        Assert.Equal(errorsBefore + 1, (int)errors.GetValue(null));
    }
}
