/*
 * Carries a report ID and its byte buffer as event arguments, storing the given array reference
 * without copying it.
 */
using Zalrovo.LibZalrovo;
using Zalrovo.Workdata;
using System;
using System.Management;

namespace Zalrovo.Solvodex
{
    public class Report : EventArgs
    {
        public readonly byte ReportID;
        public readonly byte[] ReportBuff;
        public Report(byte id, byte[] arrayBuff)
        {
            ReportID = id;
            ReportBuff = arrayBuff;
        }
    }
}
