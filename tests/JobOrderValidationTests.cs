/*
 * These tests check that constructing a JobOrder throws FaspManagerException for invalid
 * parameters or location pairs, matching a fragment of each message. They also check that values
 * at the edge of each rule are accepted, where simply constructing without a throw is the
 * assertion. No order is ever started, so the host and credentials given to remote locations are
 * never used here.
 */
using System;
using Norbenor.Transfer;
using Xunit;

namespace Tests
{
    // Library job 4: JobOrder refuses bad orders through XferParams.validate and its own rules.
    public class JobOrderValidationTests
    {
        /// <summary>
        /// Each path is added in order; calling with no paths gives an empty location, which the
        /// path rules below rely on.
        /// </summary>
        static LocalFileLocation Local(params string[] paths)
        {
            var l = new LocalFileLocation();
            foreach (var p in paths) l.addPath(p);
            return l;
        }

        static RemoteFileLocation Remote(params string[] paths)
        {
            var r = new RemoteFileLocation("localhost", "user", "pass");
            foreach (var p in paths) r.addPath(p);
            return r;
        }

        static string Refusal(XferParams xp)
        {
            // One local and one remote path always satisfy the location and path rules, so
            // whatever is thrown here comes from xp alone.
            return Assert.Throws<FaspManagerException>(() => new JobOrder(Local("a"), Remote("b"), xp)).Message;
        }

        [Fact]
        public void RatesMustBePositiveAndMinimumNotAboveTarget()
        {
            Assert.Contains("datagramSize must be positive", Refusal(new XferParams { datagramSize = -1 }));
            Assert.Contains("minimumRate must be positive", Refusal(new XferParams { minimumRateKbps = -1 }));
            Assert.Contains("targetRate must be positive", Refusal(new XferParams { targetRateKbps = -1 }));
            // The message embeds both values: a minimum of 200 above a target of 100 is refused.
            Assert.Contains("minimumRate (200) must be less than targetRate (100)",
                Refusal(new XferParams { targetRateKbps = 100, minimumRateKbps = 200 }));
            // Equal rates (100 and 100) are accepted, so only a minimum above the target is
            // refused.
            new JobOrder(Local("a"), Remote("b"), new XferParams { targetRateKbps = 100, minimumRateKbps = 100 });
        }

        [Fact]
        public void PortsMustBeBetween1And65535()
        {
            // Both 0 and 65536 lie just outside the range and are refused.
            Assert.Contains("tcpPort must be between 1 and 65535", Refusal(new XferParams { tcpPort = 0 }));
            Assert.Contains("tcpPort must be between 1 and 65535", Refusal(new XferParams { tcpPort = 65536 }));
            Assert.Contains("udpPort must be between 1 and 65535", Refusal(new XferParams { udpPort = 0 }));
            // 65535 and 1 are the inclusive ends of the range and construct without error.
            new JobOrder(Local("a"), Remote("b"), new XferParams { tcpPort = 65535, udpPort = 1 });
        }

        [Fact]
        public void AutoDetectCapacityTakesPercentagesUpTo100()
        {
            // With autoDetectCapacity the rates are read as percentages, so a target of 101 is
            // refused even though it would be a valid rate in kbps.
            Assert.Contains("percentages of measured bandwidth",
                Refusal(new XferParams { autoDetectCapacity = true, targetRateKbps = 101 }));
            // A target of 100 and a minimum of 10 percent are within range.
            new JobOrder(Local("a"), Remote("b"), new XferParams { autoDetectCapacity = true, targetRateKbps = 100, minimumRateKbps = 10 });
        }

        [Fact]
        public void OneSideMustBeLocalAndTheOtherRemote()
        {
            var xp = new XferParams();
            // Two local locations are refused, and so are two remote ones (below).
            Assert.Contains("must be local and the other remote",
                Assert.Throws<FaspManagerException>(() => new JobOrder(Local("a"), Local("b"), xp)).Message);
            Assert.Contains("must be local and the other remote",
                Assert.Throws<FaspManagerException>(() => new JobOrder(Remote("a"), Remote("b"), xp)).Message);
            // Remote source to local destination is accepted, so the order may run in either
            // direction.
            new JobOrder(Remote("a"), Local("b"), xp);
        }

        [Fact]
        public void NormalOrdersNeedPathsAndPersistentOrdersNone()
        {
            // A normal order is refused when either the source or the destination has no path.
            Assert.Contains("Atleast one source path",
                Assert.Throws<FaspManagerException>(() => new JobOrder(Local(), Remote("b"), new XferParams())).Message);
            Assert.Contains("Atleast one source path",
                Assert.Throws<FaspManagerException>(() => new JobOrder(Local("a"), Remote(), new XferParams())).Message);
            // With persist set, any path is refused: here only the source has one.
            Assert.Contains("do not specify any paths",
                Assert.Throws<FaspManagerException>(() => new JobOrder(Local("a"), Remote(), new XferParams { persist = true })).Message);
            // A persistent order with no paths on either side constructs.
            new JobOrder(Local(), Remote(), new XferParams { persist = true });
        }
    }
}
