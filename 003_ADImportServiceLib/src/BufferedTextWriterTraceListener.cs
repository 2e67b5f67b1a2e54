using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ADImportServiceLib {
    /// <summary>
    /// Write only buffers. Nothing reaches the file until WritePendingMessages runs, which happens
    /// through Flush or Close.
    /// </summary>
    internal class BufferedTextWriterTraceListener : TraceListener {
        private readonly object _bufferLock = new object();
        private readonly object _fileLock = new object();

        private string _targetFile;

        /// <summary>
        /// Used as a buffer for log messages
        /// </summary>
        private List<string> _pendingMessages = new List<string>();

        public BufferedTextWriterTraceListener(string targetFile) {
            this._targetFile = targetFile;
        }

        ///<summary>
        ///When overridden in a derived class, writes the specified message to the listener you create in the derived class.
        ///</summary>
        ///
        ///<param name="message">A message to write. </param><filterpriority>2</filterpriority>
        public override void Write(string message) {
            lock (this._bufferLock) 
                this._pendingMessages.Add(message);
        }

        
        ///<summary>
        ///When overridden in a derived class, writes a message to the listener you create in the derived class, followed by a line terminator.
        ///</summary>
        ///
        ///<param name="message">A message to write. </param><filterpriority>1</filterpriority>
        public override void WriteLine(string message) {
            // Every line ends with CRLF.
            this.Write(message + "\r\n");
        }

        /// <summary>
        /// Appends the buffered messages to the log file
        /// </summary>
        private void WritePendingMessages() {
            List<string> messages;

            // Messages are copied out and the buffer cleared under the buffer lock, so new Writes
            // never wait on file I/O.
            lock (this._bufferLock) {
                // Return, if no pending messages
                if (this._pendingMessages.Count == 0)
                    return;

                // Copy pending messages and clear buffer
                messages = new List<string>(this._pendingMessages);
                this._pendingMessages.Clear();
            }

            var failsCount = 0;
            // Makes up to three attempts. After an IOException the file is assumed locked, and
            // writing switches to a GUID-prefixed name in the same directory: "service.log"
            // becomes "<guid>service.log". A notice is put first in the batch, and the new name
            // stays for later flushes. After the third failure, or on any other exception, the
            // batch is dropped.
            do {
                try {
                    // Write additional messages to log file
                    lock (this._fileLock)
                        using (var fs = new FileStream(this._targetFile, FileMode.Append, FileAccess.Write))
                        using (var writer = new StreamWriter(fs))
                            foreach (var message in messages)
                                writer.Write(message);
                    // Looks like OK, so break operation
                    break;
                } catch (IOException) {
                    // Since appending to the file failed, we can assume that it's locked
                    // Let's generate new file name
                    failsCount++;

                    var oldFName = Path.GetFileName(this._targetFile);
                    var dir = Path.GetDirectoryName(this._targetFile);

                    var newName = System.Guid.NewGuid() + oldFName;
                    this._targetFile = Path.Combine(dir, newName);

                    messages.Insert(0, "Log file locked. New file name: " + this._targetFile + "\r\n");
                } catch {
                    // Can't do anything, if exception thrown
                    break;
                }
            }
            while (failsCount < 3);
        }
        ///<summary>
        ///Flushes the output buffer for the listener you create in the derived class.
        ///</summary>
        ///
        ///<filterpriority>2</filterpriority>
        public override void Flush() {
            // Writes everything pending synchronously before the base flush.
            this.WritePendingMessages();
            base.Flush();
        }

        ///<summary>
        ///Closes the output stream so it no longer receives tracing or debugging output.
        ///</summary>
        ///
        ///<filterpriority>2</filterpriority>
        public override void Close() {
            this.WritePendingMessages();
            base.Close();
        }
    }
}
