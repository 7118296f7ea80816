/*
 * Builds the argument list for an external transfer process from a job order and its parameters,
 * and runs a single manager that accepts management connections from those processes on a loopback
 * TCP port. getInstance must be called first: it starts a listen thread and blocks until the
 * socket is bound or binding fails. startTransfer registers a new session under a fresh GUID and
 * passes the listening port to the session's start. When a process connects, each read is decoded
 * and buffered until a blank line arrives. The UserStr line in that first message then ties the
 * socket to the waiting session, or to a new session if the id is unknown. destroy cancels
 * connected sessions and stops the listen thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Norbenor.Transfer
{
    /// <summary>
    /// Public transfer settings. validate checks them, buildCommand turns them into command-line
    /// switches, and getOptionString turns them into option entries that JobOrder joins into one
    /// argument.
    /// </summary>
    public class XferParams
    {
        public Boolean autoDetectCapacity = false;
        public String cookie = null;
        public Boolean createDirs = false;
        public int datagramSize = 0;
        public Boolean encryption = false;
        public String localLogDir = "";
        public int minimumRateKbps = 0;
        public Policy policy = Policy.FAIR;
        public Boolean preserveDates = false;
        public String remoteLogDir = "";
        public Resume resumeCheck = Resume.OFF;
        /// <summary>
        /// The default of 10000 has to be lowered to 100 or less before autoDetectCapacity may be
        /// turned on, or validate rejects the settings.
        /// </summary>
        public int targetRateKbps = 10000;
        public int tcpPort = 22;
        public String token = "";
        public int udpPort = 33001;

        public String contentProtectionPassphrase = "";
        public Boolean preCalculateJobSize = false;
        public FileManifestFormat fileManifestFormat = FileManifestFormat.NONE;
        public String fileManifestPath = "";
        public DeleteSource deleteSource = DeleteSource.NONE;
        public Boolean persist = false;
        public OverwritePolicy overwritePolicy = OverwritePolicy.DIFFERENT;
        
        public List<String> excludePatterns = new List<String>();

        /// <summary>
        /// Fills a 256-slot scratch array in a fixed order and then copies out the first count
        /// entries. For example, with all defaults, mgmt_port 40001 and id "abc", the result has
        /// nine entries: -q, -M40001, -T, -Q, -O33001, -P22, -l10000, -m0, -uabc.
        /// </summary>
        internal virtual String[] buildCommand(int mgmt_port, String id, Boolean isUpload)
        {
            String[] tempCmd = new String[256];
            int count = 0;

            tempCmd[count++] = "-q";
            tempCmd[count++] = "-M" + mgmt_port;

            if (autoDetectCapacity)
            {
                tempCmd[count++] = "-wf";
            }

            // -T is added only when encryption is off.
            if (!encryption) 
            {
                tempCmd[count++] = "-T";
            }

            // FAIR and HIGH both get -Q, HIGH also gets -U1 below, LOW gets -QQ, and any other
            // policy value adds no switch.
            if (policy == Policy.FAIR || policy == Policy.HIGH) 
            {
                tempCmd[count++] = "-Q";
            }
            else if (policy == Policy.LOW) 
            {
                tempCmd[count++] = "-QQ";
            }

            if (policy == Policy.HIGH) tempCmd[count++] = "-U1";

            tempCmd[count++] = "-O" + udpPort;
            tempCmd[count++] = "-P" + tcpPort;
            // With autoDetectCapacity on, both rates get a percent suffix, so a target of 80
            // becomes "-l80%". validate keeps both values at or below 100 in that mode.
            tempCmd[count++] = "-l" + targetRateKbps + (autoDetectCapacity ? "%" : "");
            tempCmd[count++] = "-m" + minimumRateKbps + (autoDetectCapacity ? "%" : "");
            tempCmd[count++] = "-u" + id;

            // OFF adds nothing; the three check modes map to -k1, -k2 and -k3 in that order.
            if (resumeCheck == Resume.FILE_ATTRIBUTES)
            {
                tempCmd[count++] = "-k1";
            }
            else if (resumeCheck == Resume.SPARSE_CHECKSUM)
            {
                tempCmd[count++] = "-k2";
            }
            else if (resumeCheck == Resume.FULL_CHECKSUM)
            {
                tempCmd[count++] = "-k3";
            }

            if (preserveDates)
            {
                tempCmd[count++] = "-p";
            }

            // A datagram size of zero means no -Z switch is added.
            if (datagramSize != 0)
            {
                tempCmd[count++] = "-Z" + datagramSize;
            }

            if (createDirs)
            {
                tempCmd[count++] = "-d";
            }

            // Each log directory takes two entries: the switch and the quoted path as a separate
            // argument.
            if (localLogDir.Length > 0)
            {
                tempCmd[count++] = "-L";
                tempCmd[count++] = FileLocation.quote(localLogDir);
            }

            if (remoteLogDir.Length > 0)
            {
                tempCmd[count++] = "-R";
                tempCmd[count++] = FileLocation.quote(remoteLogDir);
            }
            // Each exclude pattern becomes its own -E entry, in list order.
            if (excludePatterns.Count > 0)
            {
                foreach (String exPat in excludePatterns)
                    tempCmd[count++] = "-E" + exPat;
            }

            String[] returnCommand = new String[count];

            System.Array.Copy(tempCmd, 0, returnCommand, 0, count);

            return returnCommand;
        }

        /// <summary>
        /// Collects option entries, which JobOrder.getOptString joins with commas after "-o ". The
        /// default DIFFERENT policy adds no Overwrite entry.
        /// </summary>
        internal ArrayList getOptionString(Boolean isUpload)
        {
            ArrayList options = new ArrayList();

            switch (overwritePolicy)
            {
                case OverwritePolicy.ALWAYS:
                    options.Add("Overwrite=always");
                    break;
                case OverwritePolicy.OLDER:
                    options.Add("Overwrite=older");
                    break;
                // This single entry already contains a comma, so once joined it reads as two
                // options.
                case OverwritePolicy.DIFFERENT_AND_OLDER:
                    options.Add("Overwrite=diff,Overwrite=older");
                    break;
                case OverwritePolicy.NEVER:
                    options.Add("Overwrite=never");
                    break;
            }

            if (preCalculateJobSize) options.Add("PreCalculateJobSize=Yes");

            // Only the direction decides between encrypt and decrypt here; the passphrase text
            // itself is not put into the options.
            if (contentProtectionPassphrase.Length > 0)
            {
                if (isUpload) options.Add("FileCrypt=encrypt");
                else options.Add("FileCrypt=decrypt");
            }

            // Only the TEXT format adds FileManifest=text. The path entry below is added for any
            // format other than NONE, provided the path is non-empty.
            if (fileManifestFormat == FileManifestFormat.TEXT)
            {
                options.Add("FileManifest=text");
            }

            if (fileManifestFormat != FileManifestFormat.NONE && fileManifestPath.Length > 0)
            {
                options.Add("FileManifestPath=" + FileLocation.quote(fileManifestPath));
            }

            // FILES_ONLY yields one entry and FILES_AND_DIRECTORIES yields two.
            if (deleteSource == DeleteSource.FILES_AND_DIRECTORIES || deleteSource == DeleteSource.FILES_ONLY)
            {
                options.Add("RemoveAfterTransfer=yes");
            }

            if (deleteSource == DeleteSource.FILES_AND_DIRECTORIES)
            {
                options.Add("RemoveEmptyDirectories=yes");
            }

            return options;
        }

        /// <summary>
        /// Checks run in order and only the first failure is reported, wrapped in a
        /// FaspManagerException. Zero values pass; only negatives fail. For example, target 500
        /// with minimum 1000 fails the rate-order check. With autoDetectCapacity on and the default
        /// target of 10000, the last check fails.
        /// </summary>
        internal void validate()
        {
            String validationError = "";

            if (datagramSize < 0)
            {
                validationError = "Invalid datagramSize value " + datagramSize + ".  datagramSize must be positive.";
            }
            else if (minimumRateKbps < 0)
            {
                validationError = "Invalid minimumRate value " + minimumRateKbps + ".  minimumRate must be positive.";
            }
            else if (targetRateKbps < 0)
            {
                validationError = "Invalid targetRate value " + targetRateKbps + ".  targetRate must be positive.";
            }
            else if (targetRateKbps < minimumRateKbps)
            {
                validationError = "minimumRate (" + minimumRateKbps + ") must be less than targetRate (" + targetRateKbps + ").";
            }
            else if (tcpPort < 1 || tcpPort > 65535)
            {
                validationError = "Invalid tcpPort value " + tcpPort + ".  tcpPort must be between 1 and 65535.";
            }
            else if (udpPort < 1 || udpPort > 65535)
            {
                validationError = "Invalid udpPort value " + udpPort + ".  udpPort must be between 1 and 65535.";
            }
            else if (autoDetectCapacity && (minimumRateKbps > 100 || targetRateKbps > 100))
            {
                validationError = "When autoDetectCapacity is turned on, minimumRateKbps and targetRateKbps are interpreted as percentages of measured bandwidth. Specify values less than or equal to 100";
            }

            if (validationError.Length > 0)
            {
                throw new FaspManagerException("XferParams Validation failed: " + validationError);
            }
        }
    }

    /// <summary>
    /// A remote endpoint that holds a host and a user plus either a password or an identity with a
    /// passphrase. Its paths are stored already prefixed with user@host:. Its validate accepts any
    /// values.
    /// </summary>
    public class RemoteFileLocation : FileLocation
    {
        protected String host = null;
        protected String identity = null;
        protected String password = null;
        protected String user = null;

        public RemoteFileLocation(String host, String user, String password)
        {
            this.host = host;
            this.user = user;
            this.password = password;
        }

        /// <summary>
        /// The passphrase goes into the same field as a password. A non-null identity is what makes
        /// JobOrder.buildCommand add -i.
        /// </summary>
        public RemoteFileLocation(String host, String user, String identity, String passphrase)
        {
            this.host = host;
            this.user = user;
            this.identity = identity;
            this.password = passphrase;
        }

        internal String getHost()
        {
            return host;
        }

        internal String getUser()
        {
            return user;
        }

        internal String getIdentity()
        {
            return identity;
        }

        internal String getPassword()
        {
            return password;
        }

        /// <summary>
        /// For user "u" and host "h", a path is stored as "u@h:" followed by quote(path), in the
        /// base class's path list.
        /// </summary>
        public override void addPath(String filePath)
        {
            filePaths.Add(user + "@" + host + ":" + quote(filePath));
        }

        internal override void validate()
        {
        }

    }

    #region "JobOrder"
    /// <summary>
    /// Couples a source, a destination and transfer settings. Because the constructor validates, a
    /// bad combination throws FaspManagerException before any order object is returned.
    /// </summary>
    public class JobOrder
    {

        private FileLocation source;
        private FileLocation destination;
        private XferParams xferParams;

        public JobOrder(FileLocation source, FileLocation destination, XferParams xferParams)
        {
            this.source = source;
            this.destination = destination;
            this.xferParams = xferParams;

            validate();
        }

        internal FileLocation getSource()
        {
            return source;
        }

        internal FileLocation getDestination()
        {
            return destination;
        }

        internal XferParams getXferParams()
        {
            return xferParams;
        }

        /// <summary>
        /// Argument order is: transfer executable path, the settings switches, an optional -i with
        /// the identity, the option string, and then either every source path followed by every
        /// destination path, or, when persistent, only user@host. The remote side is the source if
        /// that is a RemoteFileLocation, and otherwise the destination.
        /// </summary>
        internal String[] buildCommand(int mgmt_port, String id)
        {
            String[] fullCmd = new String[2048];
            int count = 0;

            fullCmd[count++] = Environment.getFaspScpPath();

            String[] xferParamsCmd = xferParams.buildCommand(mgmt_port, id, isUpload());
            foreach (String s in xferParamsCmd)
            {
                fullCmd[count++] = s;
            }

            RemoteFileLocation remote = null;
            if (source is RemoteFileLocation)
            {
                remote = (RemoteFileLocation)source;
            }
            else
            {
                remote = (RemoteFileLocation)destination;
            }

            if (remote.getIdentity() != null)
            {
                fullCmd[count++] = "-i";
                fullCmd[count++] = FileLocation.quote(remote.getIdentity());
            }

            // The option string is appended even when it is empty.
            fullCmd[count++] = getOptString();

            // Remote paths already carry the user@host: prefix from RemoteFileLocation.addPath, so
            // they are copied as they stand.
            if (!xferParams.persist)
            {
                foreach (Object sourcePath in source.getPaths())
                {
                    String sp = (String)sourcePath;
                    fullCmd[count++] = sp;
                }

                foreach (Object destPath in destination.getPaths())
                {
                    String dp = (String)destPath;
                    fullCmd[count++] = dp;
                }
            }
            else
            {
                // A persistent order has no paths, which validate enforces. Files are fed in later
                // through FaspManager.addSource.
                fullCmd[count++] = remote.getUser() + "@" + remote.getHost();
            }

            String[] returnCommand = new String[count];

            System.Array.Copy(fullCmd, 0, returnCommand, 0, count);

            return returnCommand;
        }

        /// <summary>
        /// Example: options Overwrite=never and PreCalculateJobSize=Yes give "-o
        /// Overwrite=never,PreCalculateJobSize=Yes". With no options the result is "". Persistent
        /// jobs append Keepalive and a Mode entry after the settings' own options.
        /// </summary>
        internal String getOptString()
        {
            ArrayList options = xferParams.getOptionString(isUpload());

            if (xferParams.persist)
            {
                options.Add("Keepalive=yes");
                if (isUpload()) options.Add("Mode=send");
                else options.Add("Mode=recv");
            }

            String optString = "";
            if (options.Count > 0) optString = "-o " + optString;
            for (int i = 0; i < options.Count; i++)
            {
                if (i != 0)
                    optString += ",";
                optString += options[i];
            }

            return optString;
        }

        /// <summary>
        /// Only a remote source with a local destination counts as a download. Every other pairing,
        /// including those validate rejects, returns true.
        /// </summary>
        internal Boolean isUpload()
        {
            if (source is RemoteFileLocation && destination is LocalFileLocation)
                return false;

            return true;
        }

        /// <summary>
        /// Each part validates itself first, then the local/remote pairing is checked, then the
        /// path counts. Persistent orders must have zero paths on both sides; other orders need at
        /// least one on each side.
        /// </summary>
        private void validate()
        {
            String errDesc = "";

            source.validate();
            destination.validate();
            xferParams.validate();

            if ((source is RemoteFileLocation && destination is RemoteFileLocation) || (source is LocalFileLocation && destination is LocalFileLocation))
            {
                errDesc = "One of the source and destination must be local and the other remote";
                throw new FaspManagerException("JobOrder validation failed: " + errDesc);
            }


            if (xferParams.persist)
            {
                if (source.getPaths().Count > 0 || destination.getPaths().Count > 0) throw new FaspManagerException("When starting a persistent transfer do not specify any paths on the source/destination object");
            }
            else if (source.getPaths().Count < 1 || destination.getPaths().Count < 1) throw new FaspManagerException("Atleast one source path and one destination path is required");
        }
    }
    #endregion

    /// <summary>
    /// Per-file progress figures. Clone makes a shallow MemberwiseClone copy, so later writes to
    /// the number and string fields of the original do not show up in the copy.
    /// </summary>
    public class FileStats
    {
        public FileState state;
        public long writtenBytes;
        public long contiguousBytes = 0;
        public long startByte;
        public long endByte;
        public int errCode = 0;
        public String errDescription = "";
        public String name = "";
        public long sizeBytes = 0;

        internal FileStats Clone()
        {
            return (FileStats)MemberwiseClone();
        }
    }

    #region "Logger"
    /// <summary>
    /// One static instance, created when the class is first used, sends every log line through a
    /// TraceSource named "FaspManager". FaspManager.getTraceSource hands that same source to
    /// callers.
    /// </summary>
    class Logger
    {
        private static Logger theInstance = new Logger();
        private TraceSource fmTraceSource = null;

        private Logger()
        {
            fmTraceSource = new TraceSource("FaspManager");
        }

        internal static void Log(TraceEventType eventType, String logMessage)
        {
            theInstance.fmTraceSource.TraceEvent(eventType, 0, logMessage);
        }

        internal static TraceSource getTraceSource()
        {
            return theInstance.fmTraceSource;
        }
    }
    #endregion

    #region "FaspMessage"
    /// <summary>
    /// Builds an outgoing management message: the header line, a Type line, the accumulated "key:
    /// value" lines, and a closing blank line. For example, setType("X") then addField("A","1")
    /// gives "FASPMGR 2\nType: X\nA: 1\n\n".
    /// </summary>
    class FaspMessage
    {
        private String faspHeader = "FASPMGR 2\n";
        private String jobId;
        private String msgtxt = null;
        private String type = null;

        internal FaspMessage(String id)
        {
            jobId = id;
        }

        internal void addField(String key, String value)
        {
            // msgtxt starts as null, which C# concatenation treats as empty, so the first field
            // needs no special case.
            msgtxt = msgtxt + key + ": " + value + "\n";
        }

        /// <summary>
        /// Returns null and logs an error if setType was never called. With no fields added, the
        /// result is just the header, the Type line and the blank line.
        /// </summary>
        public String constructMessage()
        {
            if (type == null)
                Logger.Log(TraceEventType.Error, "Unknown message type: Cannot construct outgoing management message");
            else
                return faspHeader + "Type: " + type + "\n" + msgtxt + "\n";
            return null;
        }

        internal void setType(String _type)
        {
            type = _type;
        }
    }
    #endregion

    public class FaspManagerException : Exception
    {
        internal FaspManagerException() : base("Unknown Error") { }
        internal FaspManagerException(Exception e) : base("Unknown Error", e) { }
        internal FaspManagerException(String message, Exception e) : base(message, e) { }
        internal FaspManagerException(String msg) : base(msg) { }
    }

    /// <summary>
    /// Singleton reached through getInstance. Sessions live in synchronized tables that are touched
    /// both from socket callbacks and from caller threads.
    /// </summary>
    public class FaspManager
    {
        private static FaspManager _fm = null;

        private AsyncCallback FmWorkerCallBack;
        private Socket m_socListener;
        private static Object syncObject = new Object();
        private static Object instanceLock = new Object();

        private Thread listenThread = null;
        private Boolean debugEnabled = false;
        private String faspManagerVersion = "2.7.1.45937";
        /// <summary>
        /// Static, so manager-level listeners outlive a destroy and getInstance cycle.
        /// </summary>
        private static ArrayList listenersList = ArrayList.Synchronized(new ArrayList());
        /// <summary>
        /// Keyed by management socket; holds only sessions whose process has connected and sent its
        /// first message.
        /// </summary>
        private Hashtable _sessionHash = null;
        /// <summary>
        /// Text read from a socket before its first message is complete, kept until a blank line
        /// arrives.
        /// </summary>
        private Hashtable pendingFirstMessageReadsHash = null;
        /// <summary>
        /// Keyed by job id; used by every public per-job method.
        /// </summary>
        private Hashtable sessionIdHash = null;
        /// <summary>
        /// Sessions created by startTransfer wait here, keyed by id, until a connection presents
        /// that id as its UserStr.
        /// </summary>
        private Hashtable userStrHash = null;
        private Boolean _terminate = false;
        private FaspManagerListener _listener = new FaspManagerListener();
        /// <summary>
        /// Lets only one BeginAccept be outstanding at a time; OnClientConnect or stopListening
        /// sets it to release the listen loop.
        /// </summary>
        private static ManualResetEvent ListenSync = new ManualResetEvent(false);
        /// <summary>
        /// The port actually bound, read back from the socket after Bind.
        /// </summary>
        private int _port = 0;
        private Boolean publishManagementPort = false;
        private FaspManagerException listenError = null;

        /// <summary>
        /// Forwards each file event to every manager-level listener. It iterates over a copy of the
        /// list, so listeners added or removed during dispatch do not disturb the loop.
        /// </summary>
        private class FaspManagerListener : FileTransferListener, TransferListener
        {
            public void fileSessionEvent(TransferEvent _event, SessionStats sessionStats, FileStats fileStats)
            {
                FileTransferListener listener;

                ArrayList listenersViewList = new ArrayList(listenersList);
                for (int i = 0; i < listenersViewList.Count; i++)
                {
                    listener = (FileTransferListener)listenersViewList[i];
                    listener.fileSessionEvent(_event, sessionStats, fileStats);
                }
            }

        }
        
        /// <summary>
        /// Runs on listenThread. It binds to loopback at the configured management port and reads
        /// back the real port, which differs from the requested one when port 0 is asked for. It
        /// then loops, posting one accept at a time until _terminate is set.
        /// </summary>
        private void startListen()
        {
            try
            {
                m_socListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                //Bind to local IP Address...
                IPEndPoint ipLocal = new IPEndPoint(IPAddress.Loopback, Environment.getManagementPort());
                m_socListener.Bind(ipLocal);
                _port = ((IPEndPoint)m_socListener.LocalEndPoint).Port;

                // start() holds syncObject and waits on it, so this pulse is what lets start()
                // return. The port file and the management port are set inside the lock, so they
                // are in place before getInstance returns.
                lock (syncObject)
                {
                    m_socListener.Listen(10);
                    if (publishManagementPort) writePortFile(_port);
                    Environment.setManagementPort(_port);
                    Monitor.PulseAll(syncObject);
                    Logger.Log(TraceEventType.Information, "Listening on port: " + _port);
                }

                //Start listening...
                while (!isTerminate())
                {
                    // Resetting before BeginAccept stops a Set left over from the previous
                    // connection from letting WaitOne pass at once.
                    ListenSync.Reset();
                    m_socListener.BeginAccept(new AsyncCallback(OnClientConnect), null);
                    ListenSync.WaitOne();
                }
            }
            catch (Exception e)
            {
                // start() waits on syncObject, so the failure is handed to it there and thrown
                // from getInstance instead of on this thread.
                lock (syncObject)
                {
                    listenError = new FaspManagerException("Unable to start fasp manager: " + e.Message, e);
                    Monitor.PulseAll(syncObject);
                }
            }
        }

        /// <summary>
        /// Creates the directory if needed and writes the port as decimal text with no newline,
        /// replacing any existing file. When called from startListen, a failure here reaches its
        /// catch and becomes listenError.
        /// </summary>
        private void writePortFile(Int32 _port)
        {
            String portFilePath = Environment.getPortFilePath();
            try
            {
                Logger.Log(TraceEventType.Information, "Writing the port file at " + portFilePath);
                FileStream fStream;
                StreamWriter sw;

                String dir = Path.GetDirectoryName(portFilePath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                fStream = new FileStream(portFilePath, FileMode.Create, FileAccess.Write);
                sw = new StreamWriter(fStream);
                sw.Write(_port.ToString());
                sw.Close();
                fStream.Close();
            }
            catch (Exception e)
            {
                throw new FaspManagerException("Failed writing port file: " + e.Message, e);
            }
        }

        /// <summary>
        /// FileInfo.Delete does nothing if the file is absent, so calling this when no file was
        /// written does not throw.
        /// </summary>
        private void removePortFile()
        {
            FileInfo fInfo = new FileInfo(Environment.getPortFilePath());
            fInfo.Delete();
        }

        private Boolean isTerminate()
        {
            return _terminate;
        }

        /// <summary>
        /// Runs as the accept callback. ObjectDisposedException means endListen closed the
        /// listener; it returns without setting ListenSync, because stopListening sets it itself.
        /// </summary>
        private void OnClientConnect(IAsyncResult asyn)
        {
            Socket socConnectedClient = null;

            try
            {
                socConnectedClient = m_socListener.EndAccept(asyn);
            }
            catch (ObjectDisposedException e)
            {
                Logger.Log(TraceEventType.Information, "OnClientConnect: Listener Socket has been closed - " + e);
                return;
            }
            catch (SocketException e)
            {
                Logger.Log(TraceEventType.Error, "OnClientConnect: Listener socket exception. Code - " + e.ErrorCode);
                // No connection came of it, so the listen loop posts the next accept.
                ListenSync.Set();
                return;
            }

            try
            {
                Logger.Log(TraceEventType.Verbose, "Accepted connection from ascp process.");
                // Releasing the listen loop before reading lets the next process connect while
                // this socket's receives proceed independently.
                ListenSync.Set();
                WaitForData(socConnectedClient);
            }
            catch (ObjectDisposedException)
            {
                Logger.Log(TraceEventType.Error, "OnClientConnect: Management socket has been closed");
            }
            catch (SocketException e)
            {
                Logger.Log(TraceEventType.Error, "OnClientConnect: Management socket exception. Code - " + e.ErrorCode);
            }
        }

        /// <summary>
        /// The receive callback is created once and reused. Each receive gets a fresh 32768-byte
        /// packet that carries its own socket, so concurrent reads never share a buffer.
        /// </summary>
        private void WaitForData(Socket soc)
        {
            if (FmWorkerCallBack == null)
            {
                FmWorkerCallBack = new AsyncCallback(OnDataReceived);
            }
            CSocketPacket theSocPkt = new CSocketPacket();
            theSocPkt.thisSocket = soc;
            // Start listening to the data asynchronously
            soc.BeginReceive(theSocPkt.dataBuffer, 0, theSocPkt.dataBuffer.Length, SocketFlags.None, FmWorkerCallBack, theSocPkt);
        }

        class CSocketPacket
        {
            public System.Net.Sockets.Socket thisSocket;
            public byte[] dataBuffer = new byte[32768];
        }

        /// <summary>
        /// Decodes each read and resolves the socket to a session, either through _sessionHash or
        /// from the first message. It then hands the text on and posts the next receive. A
        /// zero-byte read means the peer closed: the session is closed and removed from both
        /// tables, and the socket is closed.
        /// </summary>
        private void OnDataReceived(IAsyncResult asyn)
        {
            CSocketPacket theSockState = (CSocketPacket)asyn.AsyncState;
            int iRx = 0;
            FileTransferSession session = null;

            try
            {
                iRx = theSockState.thisSocket.EndReceive(asyn);

                if (iRx != 0)
                {
                    // UTF-8 never decodes to more chars than bytes, so iRx chars are enough; only
                    // the charLen decoded ones are taken.
                    char[] decodedChars = new char[iRx];
                    Decoder d = Encoding.UTF8.GetDecoder();
                    int charLen = d.GetChars(theSockState.dataBuffer, 0, iRx, decodedChars, 0);
                    String dataString = new String(decodedChars, 0, charLen);

                    // A socket that is already known skips first-message handling entirely.
                    if (_sessionHash.Contains(theSockState.thisSocket))
                        session = (FileTransferSession)_sessionHash[theSockState.thisSocket];
                    else
                    {
                        // Earlier partial text is put in front of the new text so the blank-line
                        // check sees the combined message.
                        if (pendingFirstMessageReadsHash.Contains(theSockState.thisSocket))
                        {
                            String data = (String)pendingFirstMessageReadsHash[theSockState.thisSocket];
                            dataString = data + dataString;
                            pendingFirstMessageReadsHash.Remove(theSockState.thisSocket);
                        }

                        // A matching UserStr links the socket to a session from startTransfer and
                        // drops it from userStrHash, since the socket now keys it. An unknown
                        // UserStr gets a new session that is flagged as other-initiated and
                        // registered under a fresh GUID in sessionIdHash only.
                        if (isFirstMessageObtained(dataString))
                        {
                            String userStr = getUserStr(dataString);
                            if (userStrHash.Contains(userStr))
                            {
                                session = (FileTransferSession)userStrHash[userStr];
                                userStrHash.Remove(userStr);
                            }
                            else
                            {
                                session = new FileTransferSession(debugEnabled);
                                session.setFM(this);
                                session.IsOtherInitiated = true;
                                String sessionID = Guid.NewGuid().ToString();
                                session.setUserStr(sessionID);
                                sessionIdHash.Add(sessionID, session);
                            }

                            _sessionHash.Add(theSockState.thisSocket, session);
                            session.setWriteSocket(theSockState.thisSocket);
                            session.addListener(_listener);
                        }
                        else
                        {
                            // Session stays null, so nothing is processed yet; the next read
                            // retries with the stored text put in front.
                            pendingFirstMessageReadsHash.Add(theSockState.thisSocket, dataString);
                        }
                    }
                    
                    // The session receives the whole text, first message included. Reposting the
                    // receive keeps one read outstanding per socket.
                    if (session != null) session.processReadData(dataString);
                    WaitForData(theSockState.thisSocket);
                }
                else
                {
                    if (_sessionHash.Contains(theSockState.thisSocket))
                    {
                        Session _session = (FileTransferSession)_sessionHash[theSockState.thisSocket];
                        String sessionId = _session.id;
                        _session.close();
                        sessionIdHash.Remove(sessionId);
                        _sessionHash.Remove(theSockState.thisSocket);
                        Logger.Log(TraceEventType.Information, "SessionID: " + sessionId + " ascp exited: Cleaned up the session");
                    }

                    theSockState.thisSocket.Close();
                }
            }
            catch (Exception e)
            {
                // Only socket and disposal errors are handled here; anything else propagates.
                // After a handled error no further receive is posted for this socket.
                if (!(e is SocketException || e is ObjectDisposedException))
                    throw;

                String errorMsg = e.Message;
                Session _session = (Session)_sessionHash[theSockState.thisSocket];
                if (_session != null)
                {
                    if (_session.getId() != null)
                    {
                        errorMsg = _session.getId() + " - " + errorMsg;
                    }
                    errorMsg = errorMsg + " Session ID: " + _session.getSessionId();
                    _session.close();
                }
                Logger.Log(TraceEventType.Error, "Error reading data over management connection: " + errorMsg);
                if (_session != null) _session.handleAscpCrash();
            }
        }

        /// <summary>
        /// A message is complete once it contains a blank line, for example "Type: X\nUserStr:
        /// abc\n\n".
        /// </summary>
        private Boolean isFirstMessageObtained(String dataString)
        {
            return dataString.Contains("\n\n");
        }        

        /// <summary>
        /// Takes the text after "UserStr: " on each line that contains UserStr, so the last such
        /// line wins; returns "" if there is none. Example: the line "UserStr: abc" gives "abc",
        /// since 9 is the length of "UserStr: ".
        /// </summary>
        private String getUserStr(String dataString)
        {
            String userStr = "";
            String[] dataLines = dataString.Split(new Char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (String line in dataLines)
            {
                if (line.Contains("UserStr")) userStr = line.Substring(line.IndexOf("UserStr: ") + 9);
            }

            return userStr;
        }

        private FaspManager()
        {
            _sessionHash = Hashtable.Synchronized(new Hashtable());
            pendingFirstMessageReadsHash = Hashtable.Synchronized(new Hashtable());
            sessionIdHash = Hashtable.Synchronized(new Hashtable());
            userStrHash = Hashtable.Synchronized(new Hashtable());
        }

        /// <summary>
        /// Under instanceLock, creates and starts the singleton on first use. _fm is set before
        /// start because start uses _fm.startListen. On failure _fm is reset to null, so a later
        /// call tries again.
        /// </summary>
        public static FaspManager getInstance()
        {
            lock (instanceLock)
            {
                if (_fm == null)
                {
                    FaspManager fminstance = new FaspManager();
                    _fm = fminstance;
                    try
                    {
                        fminstance.start();
                    }
                    catch (Exception e)
                    {
                        _fm = null;
                        throw new FaspManagerException("Failed to initialize Fasp Manager: " + e.Message);
                    }
                }

                return _fm;
            }
        }

        public Boolean isRunning()
        {
            return listenThread != null;
        }

        /// <summary>
        /// The thread is started while syncObject is held. startListen cannot enter its own lock
        /// until Monitor.Wait releases it, so the success or failure pulse cannot be missed. A
        /// failure recorded by the listen thread is rethrown here.
        /// </summary>
        private void start()
        {
            if(Environment.getFaspScpPath() == null || Environment.getFaspScpPath().Length == 0)
                throw new FaspManagerException("ascp.exe not found");

            if (isRunning()) return;

            lock (syncObject)
            {
                _terminate = false;
                Logger.Log(TraceEventType.Information, "Starting Norbenor Fasp Manager. Version " + faspManagerVersion);
                listenThread = new Thread(new ThreadStart(_fm.startListen));
                listenThread.Start();
                Monitor.Wait(syncObject);
                if (listenError != null) throw listenError;
            }
        }

        /// <summary>
        /// Returns the table's live Keys collection rather than a copy, so it changes as sessions
        /// come and go.
        /// </summary>
        public ICollection getSessionIDList()
        {
            return sessionIdHash.Keys;
        }

        public SessionStats getSessionStats(String jobId)
        {
            if (sessionIdHash.Contains(jobId))
                return ((FileTransferSession)sessionIdHash[jobId]).getSessionStats();
            else throw new FaspManagerException("No session found with the specified ID: " + jobId);
        }

        public void addJobListener(String jobId, FileTransferListener listener)
        {
            FileTransferSession session;

            if (sessionIdHash.Contains(jobId))
                session = (FileTransferSession)sessionIdHash[jobId];
            else throw new FaspManagerException("No session found with the specified ID: " + jobId);

            Logger.Log(TraceEventType.Information, "SessionID: " + jobId + " Adding listener");

            session.addListener(listener);
        }

        public void removeJobListener(String jobId, FileTransferListener listener)
        {
            FileTransferSession session;

            if (sessionIdHash.Contains(jobId))
                session = (FileTransferSession)sessionIdHash[jobId];
            else throw new FaspManagerException("No session found with the specified ID: " + jobId);

            Logger.Log(TraceEventType.Information, "SessionID: " + jobId + " Adding listener");

            session.removeListener(listener);
        }

        /// <summary>
        /// Scans only socket-keyed sessions, so a transfer whose process has not yet connected is
        /// not found; the first cookie match wins.
        /// </summary>
        public SessionStats getSessionStatsByCookie(String cookie)
        {
            ICollection sessions = _sessionHash.Values;
            foreach (FileTransferSession session in sessions)
            {
                if (session.Cookie == cookie) return session.getSessionStats();
            }

            throw new FaspManagerException("No session found with the specified cookie: " + cookie);
        }

        /// <summary>
        /// Writes or deletes the port file immediately. The flag then decides whether startListen
        /// writes the file and whether endListen deletes it.
        /// </summary>
        public void listenForServerSessions(Boolean On)
        {
            if (On) writePortFile(_port);
            else removePortFile();
            publishManagementPort = On;
        }

        public Boolean isListeningForServerSessions()
        {
            return publishManagementPort;
        }

        public void enableFaspDebug(Boolean enabled)
        {
            debugEnabled = enabled;
        }

        public TraceSource getTraceSource()
        {
            return Logger.getTraceSource();
        }

        /// <summary>
        /// Cancels connected sessions, then stops the listen thread and clears the singleton, so
        /// the next getInstance builds a fresh manager.
        /// </summary>
        public static void destroy()
        {
            if (_fm == null || !_fm.isRunning())
            {
                Logger.Log(TraceEventType.Warning, "Destroy method called. But this Fasp Manager instance is already destroyed.");
                return;
            }

            Logger.Log(TraceEventType.Information, "Destroying the fasp manager instance.");

            _fm.cleanUpSessions();
            _fm.stopListening();

            _fm = null;

        }

        /// <summary>
        /// Closing the socket completes any pending accept with ObjectDisposedException. Setting
        /// ListenSync then wakes the loop, which sees _terminate and exits, and Join waits for that
        /// exit.
        /// </summary>
        private void stopListening()
        {
            Logger.Log(TraceEventType.Verbose, "Stopping listening thread.");

            _terminate = true;
            endListen();

            ListenSync.Set();
            listenThread.Join();
            listenThread = null;
        }

        /// <summary>
        /// Cancels only sessions already tied to a socket. A FaspManagerException from one cancel
        /// is logged and the rest still run, and then the socket table is emptied.
        /// </summary>
        private void cleanUpSessions()
        {
            Logger.Log(TraceEventType.Verbose, "Cleaning job and session hash tables.");

            ICollection sessions = _sessionHash.Values;
            foreach (Session session in sessions)
            {
                if (session != null)
                {
                    try
                    {
                        session.cancel();
                    }
                    catch (FaspManagerException e)
                    {
                        Logger.Log(TraceEventType.Warning, "Error canceling session - " + e.Message);
                    }
                }
            }

            _sessionHash.Clear();
        }

        /// <summary>
        /// Removes the session from both tables by its socket. An unknown socket makes the cast
        /// produce null, and the resulting exception is only logged.
        /// </summary>
        internal void removeCompletedSession(System.Net.Sockets.Socket sock)
        {
            try
            {
                _fm.sessionIdHash.Remove(((FileTransferSession)_sessionHash[sock]).id);
                _fm._sessionHash.Remove(sock);
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Warning, "Error removing completed session: " + e.Message);
            }
        }

        private void endListen()
        {
            Logger.Log(TraceEventType.Verbose, "Closing the server socket");


            if (m_socListener.Connected)
            {
                m_socListener.Disconnect(true);
            }
            m_socListener.Close();

            if(publishManagementPort)
            {
                try
                {
                    removePortFile();
                }catch(Exception e){
                    Logger.Log(TraceEventType.Error, "Unable to delete the port file." + e.Message);
                }
            }

        }

        public void addListener(TransferListener listener)
        {
            Logger.Log(TraceEventType.Information, "Adding a manager level listener");
            listenersList.Add(listener);
        }

        public void removeListener(TransferListener listener)
        {
            Logger.Log(TraceEventType.Information, "Removing a manager level listener");
            listenersList.Remove(listener);
        }

        #region "Method_startTransfer_methods"

        public String startTransfer(JobOrder order)
        {
            return startTransfer(order, null);
        }

        /// <summary>
        /// Registers the session under a new GUID in both tables before starting it. When the
        /// process connects with this id as its UserStr, OnDataReceived finds it in userStrHash.
        /// </summary>
        public String startTransfer(JobOrder order, FileTransferListener listener)
        {
            String id = Guid.NewGuid().ToString();

            FileTransferSession session = new FileTransferSession(order, listener, id, debugEnabled);
            session.setFM(this);
            if (order.getXferParams().persist) session.setPersistent(true);

            sessionIdHash.Add(id, session);
            userStrHash.Add(id, session);

            session.start(_port);
            return id;
        }

        #endregion

        /// <summary>
        /// Looks up the job and delegates; an unknown id throws FaspManagerException.
        /// </summary>
        public void setRate(String jobId, int targetRateKbps, int minRateKbps, Policy policy)
        {
            if (!sessionIdHash.Contains(jobId))
                throw new FaspManagerException("Rate Change Failed: Specified job id not found");

            FileTransferSession session = (FileTransferSession)sessionIdHash[jobId];

            session.setRate(targetRateKbps, minRateKbps, policy);
        }

        public void cancelTransfer(String jobId)
        {
            if (!sessionIdHash.Contains(jobId))
                throw new FaspManagerException("Cancel Failed: Specified job id not found");

            FileTransferSession session = (FileTransferSession)sessionIdHash[jobId];
            session.cancel();
        }

        public void stopTransfer(String jobId)
        {
            if (!sessionIdHash.Contains(jobId))
                throw new FaspManagerException("Stop Failed: Specified job id not found");

            FileTransferSession session = (FileTransferSession)sessionIdHash[jobId];
            session.stop();
        }

        /// <summary>
        /// Calls stopWhenIdle; after that, addSource refuses new paths for this job.
        /// </summary>
        public void lockPersistentSession(String jobId)
        {
            if (!sessionIdHash.Contains(jobId)) throw new FaspManagerException("Stop Failed: Specified job id not found");

            FileTransferSession session = (FileTransferSession)sessionIdHash[jobId];
            session.stopWhenIdle();
        }

        /// <summary>
        /// Rejects unknown ids, and rejects jobs locked by lockPersistentSession, before passing
        /// the path pair and byte range to the session.
        /// </summary>
        public void addSource(String jobId, String sourcePath, String destPath, long startByte, long endByte)
        {
            if (!sessionIdHash.Contains(jobId)) throw new FaspManagerException("AddSource Failed: Specified job id not found");

            FileTransferSession session = (FileTransferSession)sessionIdHash[jobId];

            bool isLocked = session.getPersistentSessionLocked();
            if (isLocked) throw new FaspManagerException("Cannot add source path after invoking command stopWhenIdle");

            session.addSource(sourcePath, destPath, startByte, endByte);
        }

        /// <summary>
        /// Passes 0 for both the start byte and the end byte.
        /// </summary>
        public void addSource(String id, String sourcePath, String destPath)
        {
            addSource(id, sourcePath, destPath, 0, 0);
        }
    }
}
