using System;
using System.Collections.Generic;
using System.Linq;

namespace Norbenor.Transfer
{
    /**
     * Defines what values will be used for various command line options
     * supported in the C++ library. Dictionary is used for lookup
     * table type behavior to retrieve each from list.
     */
    static class EnumConstantValues
    {
        /// <summary>
        /// These tables are never filled, so reading them yields null.
        /// </summary>
        public static Dictionary<String, int> policyValues;
        public static Dictionary<String, int> fileManifestValues;
        public static Dictionary<String, int> optionValues;
    }
    /**
     * One of these values must be specified to determine what source
     * files are deleted on the sender side after transfer.
     */
    public enum DeleteSource
    {
        /**
         * No source files are deleted.
         * <para>
         * This is the default.
         * </para>
         */
        NONE,
        /**
         * Only the source files are deleted.
         */
        FILES_ONLY,
        /**
         * Both the source files and directories are deleted.
         */
        FILES_AND_DIRECTORIES
    }
    /**
     * One of these values must be specified to select the file manifest output
     * format.
     */
    public enum FileManifestFormat
    {
        /**
         * No file manifest created.
         * <para>
         * This is the default.
         * </para>
         */
        NONE,
        /**
         * The file manifest is in text. Other formats, if any, may be specified in a later version.
         */
        TEXT
    }
    /**
     * State of a file within a {@link SessionDescription} .
     */
    public enum FileState
    {
        /**
         * The file transfer process has failed.
         */
        FAILED,
        /**
         * The file is transferred successfully.
         */
        FINISHED,
        /**
         * The file is being transferred.
         */
        TRANSFERRING
    }
    /**
     * Base of every transfer listener. FaspManager.addListener and Session.addListener take
     * this type; the listeners they call are FileTransferListeners.
     */
    public interface TransferListener
    {
    }
    /**
     * Listener for events arising in a fast file transfer session. If the session is
     * in asynch mode, the listener will receive events pertaining to
     * the individual files transferred during the session.
     */
    public interface FileTransferListener : TransferListener
    {
        /**
         * Called whenever a transfer event with respect to an individual file underway.
         *
         * @param evnt
         *            associated event
         * @param sessionStats
         *            Transfer detail associated with the entire task.
         * @param fileStats
         *            Transfer detail ascribed to an individual file.
         */
        void fileSessionEvent(TransferEvent evnt, SessionStats sessionStats, FileStats fileStats);
    }
    /**
     * This enumeration denotes values of the overwrite strategy of a transfer. They can be negotiated with Fasp server,
     * the default overwrite policy is ALWAYS. When the policy is Always, the file is always overwritten. When the policy
     * is Different, the file is overwritten if the size or timestamp is different. When the policy is Older, the file is
     * always overwritten unless the modified timestamp of the file in the destination is newer. When the policy is
     *  Different_And_Older, the file is overwritten only if the size or timestamp is different and the modified timestamp
     *  is equal or older. When the policy is Never, the file is never overwritten.
     */
    public enum OverwritePolicy
    {
        /**
         * Always overwritten
         */
        ALWAYS,
        /**
         * Overwritten if different
         */
        DIFFERENT,
        /**
         * Overwritten if the source file is older
         */
        OLDER,
        /**
         * Overwritten if different and older
         */
        DIFFERENT_AND_OLDER,
        /**
         * Never overwritten.
         */
        NEVER
    }
    /**
     * There are three transfer bandwidth policies that affect whether a transfer reduces its rate when other traffic is present on the link.
     */
    public enum Policy
    {
        /**
         * High. This policy is adaptive to the network situation. It tries to consistently maintain the highest possible transfer rate
         * based on the policy’s target rate and fair-ness algorithms, even if there is congestion caused by other traffic.
         */
        HIGH,
        /**
         * Fair. This policy is adaptive to the network situation and transfer is done at the “fair share” rate.
         */
        FAIR,
        /**
         * Fixed. In this mode the session is completely independent of any network activity and will transmit at the specified target rate.
         * <para>
         * This is the recommended mode to use to transfer over a dedicated network circuit.
         * </para>
         * <para>
         * <b>Note</b>: May cause the sending end to experience flow control.
         * </para>
         */
        FIXED,
        /**
         * Low. This policy is adaptive to the network situation and transfer is done at a rate equal or lower than the host OS.
         */
        LOW
    }
    /**
     * This enumeration denotes values of the resume policy of a transfer. They can be negotiated with Fasp server,
     * the default is FILE_ATTRIBUTES.
     */
    public enum Resume
    {
        /**
         * Transfer is skipped if the files are identical attributes.
         */
        FILE_ATTRIBUTES,
        /**
         * Transfer is skipped if the files are identical with respect to
         * MD5.
         */
        FULL_CHECKSUM,
        /**
         * Resume policy is off.
         */
        OFF,
        /**
         * Transfer is skipped if the leading and trailing bytes are
         * identical.
         */
        SPARSE_CHECKSUM
    }
    /**
     * The state of a {@link SessionDescription} .
     */
    public enum SessionState
    {
        /**
         * The transfer task is submitted to the Manager.
         */
        SUBMITTED,
        /**
         * The transfer task is authenticating
         */
        AUTHENTICATING,
        /**
         * The transfer task is connecting
         */
        CONNECTING,
        /**
         * The transfer task has failed.
         */
        FAILED,
        /**
         * The transfer task has finished.
         */
        FINISHED,
        /**
         * The transfer task is started. The transfer may be still in the negotiation stage.
         */
        STARTED,
        /**
         * The transfer task is negotiated and the transfer is ongoing.
         */
        TRANSFERRING
    }
    /**
     * The list of transfer events that may occur while the transfer task is started. The notifications for the events are sent only when the
     * interval is greater than zero, which you can specify by using the method setNotifyInterval of the {@link ConnectArgs} object before starting the transfer.
     * The FILE_ERROR, FILE_START, and FILE_STOP events are only available in the asynchronous mode. The RATE_MODIFICATION event only occurs on the sender side.
     */
    public enum TransferEvent
    {
        /**
         * An error has occurred while transferring this file, such as an access or
         * write permissions error.
         */
        FILE_ERROR,
        /**
         * The listener has began transferring this file.
         */
        FILE_START,
        /**
         * Transfer of this file has finished.
         */
        FILE_STOP,
        /**
         * The maximum transmitting bitrate of a transfer has been modified.
         */
        RATE_MODIFICATION,
        /**
         * An error has occured while the whole transfer task is underway.
         */
        SESSION_ERROR,
        /**
         * The transfer task is negotiated and the transfer will starts soon.
         */
        SESSION_START,
        /**
         * The transfer has stopped.
         */
        SESSION_STOP,
        /**
         * A progress notification event is sent at regular intervals. The interval can be configured by using the method setNotifyInterval of the
         * {@link ConnectArgs} object before starting the transfer.
         */
        PROGRESS,
        /**
         * The transfer task is connecting
         */
        CONNECTING
    }
}
