/*
 * Tests ErrorHandler's time-based limits by moving its private static timestamps back through
 * reflection instead of waiting, and by capturing what it prints.
 */
using System;
using System.IO;
using System.Reflection;
using FLBBTest;
using Xunit;

[Collection("controller")]
public class ErrorHandlerTests
{
    // Moves a time that ErrorHandler keeps back, rather than wait
    static void MoveBack(string field, TimeSpan by)
    {
        FieldInfo time = typeof(ErrorHandler).GetField(field, BindingFlags.NonPublic | BindingFlags.Static);
        time.SetValue(null, (TimeSpan)time.GetValue(null) - by);
    }

    static string Printed(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter printed = new StringWriter();
        Console.SetOut(printed);
        // The finally puts the console back even when the action throws, so later tests still
        // print normally.
        try { action(); }
        finally { Console.SetOut(console); }
        return printed.ToString();
    }

    [Fact]
    public void TheEleventhErrorOfABurstPrintsTheLimitAndAnErrorAfterAGapStartsTheCountAgain()
    {
        // After an eleven-minute gap the test expects the count to start over: ten errors print no
        // limit message and the eleventh does.
        MoveBack("lastParsePOnlyErrorTime", TimeSpan.FromMinutes(11));
        Assert.DoesNotContain("exceeds limit", Printed(() => { for (int i = 0; i < 10; i++) ErrorHandler.incrParsePOnlyErrors(); }));
        Assert.Contains("parsePOnly Errors exceeds limit", Printed(ErrorHandler.incrParsePOnlyErrors));

        MoveBack("lastParsePOnlyErrorTime", TimeSpan.FromMinutes(11));
        Assert.DoesNotContain("exceeds limit", Printed(ErrorHandler.incrParsePOnlyErrors));
    }

    [Fact]
    public void PressureIsStuckOnlyAfterMoreThanTwentyEqualReadingsOverMoreThanAMinute()
    {
        for (int i = 0; i < 22; i++)
            Assert.False(ErrorHandler.isPressureStuck(10.0));

        // Twenty-two equal readings in the first minute are not yet stuck; with the start moved
        // back 61 s the next equal reading is stuck, and a changed value is not.
        MoveBack("stuckPressureStartTime", TimeSpan.FromSeconds(61));
        Assert.True(ErrorHandler.isPressureStuck(10.0));
        Assert.False(ErrorHandler.isPressureStuck(10.5));
    }
}
