/*
 * Carries one progress report: the bytes done so far, the expected total, the bytes since the
 * previous report, and the object name.
 */
using System;

namespace Legacy {
    public class OSSTransferEventArgs : EventArgs {
        public OSSTransferEventArgs(long transfered, long total, long delta, string name) {
            Delta = delta;
            Transfered = transfered;
            Total = total;
            Name = name;
        }

        public long Delta { get; set; }
        public long Transfered { get; set; }
        public long Total { get; set; }
        public string Name { get; set; }
    }
}
