/*
 * Carries the process exit code that Main returns after printing the message.
 */
using System;

namespace TellJiraBitBucketBuildIsDone {
    class ProgramException : Exception {
        public ProgramException(string message, int returnCode) : base(message) => ReturnCode = returnCode;

        public int ReturnCode { get; set; }
    }
}
