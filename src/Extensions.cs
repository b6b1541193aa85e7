/*
 * Adds an Assert extension that runs the given predicate on an IntelHexRecord and, when it returns
 * false, throws an IOException whose message ends with the record's text.
 */
using System;
using System.IO;
using System.Management;

namespace DalmeTo
{
    public static class Extensions
    {
        public static void Assert(this IntelHexRecord record, Func<IntelHexRecord, bool> predicate, string message)
        {
            if (!predicate(record))
            {
                throw new IOException($"{message} -- record {record}!");
            }
        }
    }
}
