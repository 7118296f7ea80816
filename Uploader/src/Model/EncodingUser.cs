/*
 * Holds one account's ID, API key and plan figures, filled from the server's reply by
 * Authorization and saved to isolated storage with XmlSerializer. Remaining has no setter, so it
 * is always computed from PlanLimit and PlanUsage.
 */
using System;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;

namespace Uploader.Model
{
    public class EncodingUser
    {
        public string UserID { get; set; }
        public string ApiKey { get; set; }

        public string PlanName { get; set; }
        public int PlanLimit { get; set; }
        /// <summary>
        /// Gigabytes used, possibly fractional; PlanLimit is in whole gigabytes.
        /// </summary>
        public double PlanUsage { get; set; }

        public double Remaining
        {
            get
            {
                // A limit of 50 with usage of 12.5 leaves 37.5; the result goes negative once
                // usage passes the limit.
                return PlanLimit - PlanUsage;
            }
        }

        public string FaspUsername
        {
            get
            {
                return "YOUR_FASP_USERNAME";
            }
        }

        public string FaspPassword
        {
            get
            {
                return "YOUR_FASP_PASSWORD";
            }
        }

        public bool NorbenorAllowed
        {
            get
            {
                // A case-insensitive prefix test, so "Free Trial" disallows Norbenor. PlanName must
                // not be null.
                return (!PlanName.ToLower().StartsWith("free"));
            }
        }
    }
}
