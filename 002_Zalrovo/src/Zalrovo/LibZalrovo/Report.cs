/*
 * Event arguments that pair a report ID byte with its data buffer, which is stored as given rather
 * than copied.
 */
using System;

namespace Zalrovo.LibZalrovo
{
    public class Report : EventArgs
    {
        public readonly byte ReportID;
        public readonly byte[] ReportBuff;

        public Report(byte id, byte[] arrayBuff)
        {
            this.ReportID = id;
            this.ReportBuff = arrayBuff;
        }
    }
}
