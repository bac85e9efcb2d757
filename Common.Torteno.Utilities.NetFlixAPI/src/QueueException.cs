/*
 * Reports a failed NetFlix queue operation, either with a caller's message or with a fixed message
 * built from an integer result code.
 */
using System;

namespace Common.Torteno.Utilities.NetFlixAPI {
    public class QueueException : Exception {
        public QueueException() {;}
        /// <summary>
        /// For example, result code 5 yields "The operation on the NetFlix queue failed with a
        /// result code of 5."
        /// </summary>
        public QueueException(int resultCode) : base("The operation on the NetFlix queue failed with a result code of " + resultCode + ".") {;}
        public QueueException(int resultCode, Exception innerException) : base("The operation on the NetFlix queue failed with a result code of " + resultCode + ".", innerException) {;}
        public QueueException(string message) : base(message) {;}
        public QueueException(string message, Exception innerException) : base(message, innerException) {;}
    }
}
