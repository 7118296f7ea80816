/*
 * Holds one transfer session's settings, state and counters as public mutable fields, and Clone
 * returns a separate copy of the whole record.
 */
using System;

namespace Norbenor.Transfer
{
    public class SessionStats
    {
        public String Id;
        public SessionState State;
        public String SourcePaths;
        public String DestPath;
        public UInt32 UdpPort;
        public UInt64 TargetRateKbps;
        public UInt64 MinRateKbps;
        public Boolean Encryption;
        public Policy Policy;
        public UInt64 TotalWrittenBytes;
        public UInt64 FilesComplete;
        public UInt64 FilesFailed;
        public int ErrorCode;
        public String ErrorDescription;
        public UInt64 BandwidthCapKbps;
        public String Cookie;
        public String Host;
        public DateTime StartTime;
        public UInt64 TotalLostBytes;
        public UInt64 TotalTransferredBytes;
        public String Token;
        public String User;
        public UInt64 MeasuredLinkRateKbps;
        public UInt64 PreCalcTotalBytes;
        public UInt64 PreCalcTotalFiles;
        public String Direction;
        public Boolean Remote;
        public Boolean OtherInitiated;

		public UInt32 DelayMs;

		public UInt64 ElapsedUSec;
		public string ManifestFilePath;

		/// <summary>
		/// MemberwiseClone makes a shallow copy: numeric, Boolean and DateTime fields are copied by
		/// value, and string fields share the same immutable instances. Assigning a field on the
		/// copy therefore leaves the original unchanged.
		/// </summary>
		public SessionStats Clone()
        {
            return (SessionStats)MemberwiseClone();
        }
    }
}
