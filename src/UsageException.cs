/*
 * Main prints the message, then usage text, full if Full.
 */
using System;

namespace TellJiraBitBucketBuildIsDone {
    class UsageException : Exception {
        public UsageException(string message, bool full) : base(message) => Full = full;

        public bool Full { get; set; }
    }
}
