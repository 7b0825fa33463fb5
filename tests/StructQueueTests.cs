/*
 * Checks that Program.sQueue holds 8192 fixed-width records, returns them in order after wrapping
 * round, and on overflow drops its oldest record for an error record.
 */
using System;
using System.Text;
using FLBBTest;
using Xunit;

[Collection("controller")]
public class StructQueueTests
{
    static StructQueue.qStruct Record(string text)
    {
        // The text fills the start of a zeroed record of qRecordWidth bytes; Text trims the
        // trailing NULs off again.
        StructQueue.qStruct record = new StructQueue.qStruct { qRecordType = StructQueue.QRecordType.Optode, byteArray = new byte[StructQueue.qRecordWidth] };
        Encoding.UTF8.GetBytes(text, record.byteArray);
        return record;
    }

    static string Text(StructQueue.qStruct record)
    {
        return Encoding.UTF8.GetString(record.byteArray).TrimEnd('\0');
    }

    [Fact]
    public void RecordsComeBackInOrderRoundTheRingAndAFullQueueDropsItsOldestForTheErrorRecord()
    {
        Program.sQueue.Clear();
        // 8193 enqueues into 8192 slots: record 0 is dropped and "record 8192" never appears,
        // because a queue-full error record of type StructQueue takes its place.
        for (int i = 0; i <= 8192; i++)
            Program.sQueue.Enqueue(Record("record " + i));
        Assert.Equal(8192, Program.sQueue.Count);

        for (int i = 1; i < 8192; i++)
            Assert.Equal("record " + i, Text(Program.sQueue.Dequeue()));
        StructQueue.qStruct last = Program.sQueue.Dequeue();
        Assert.Equal("Enqueue Error: Queue full", Text(last));
        Assert.Equal(StructQueue.QRecordType.StructQueue, last.qRecordType);
        Assert.Throws<InvalidOperationException>(() => Program.sQueue.Dequeue());
    }
}
