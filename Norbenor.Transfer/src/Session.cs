using System;
using System.Text;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Net;

namespace Norbenor.Transfer
{
    /// <summary> Base class for transfer sessions. It intitates the transfers and keeps track of transfer statistics.</summary>
    abstract class Session
    {
        private long _startTime;
        /// <summary>Use <code>addListener()</code> and <code>removeListener()</code> to change the registered listeners.</summary>
        protected internal ArrayList _listenersList = new ArrayList();

        /*
        *  Management Protocol parameters
        * After the session start, updates are sent in the status message
        * for all changes in the below attributes. These below attributes 
        * are visible to the application via the appropriate getter functions.
        */
        protected internal string id;
        /// <summary>
        /// The state is updated only from Type fields in management messages and from
        /// handleAscpCrash.
        /// </summary>
        protected internal SessionState state;
        protected internal string BlockInfo = "";
        protected internal string Code = "";
        protected internal string Cookie = "";
        protected internal string errDescription = "";
        protected internal string Direction = "";
        protected internal string DiskInfo = "";
        protected internal uint Delay = 0;
        protected internal bool Encryption;
        protected internal ulong FileBytes;
        protected internal string Operation = "";
        protected internal string Host = "";
        protected internal string Password = "";
        protected internal string PMTU = "";
        protected internal string Progress = "";
        protected internal string Query = "";
        protected internal string QueryResponse = "";
        protected internal string ServiceLevel = "";
        protected internal string SessionId = "";
        protected internal string Size = "";
        protected internal string StartByte = "";
        protected internal uint priority;
        protected internal int errNum;
        protected internal string Token = "";
        protected internal ulong TransferBytes;
        protected internal string User = "";
        protected internal string version = "";

        /*
        *  Protected attributes are accessible from subclasses.
        * Need to use the 'protected internal' qualifier in order to access 
        * these in subclasses of  subclass within the same namespace
        */
        protected internal Policy Adaptive;
        protected internal uint BWMeasurement;
        protected internal ulong bandwidthCapKbps = 0;
        protected internal ulong preTransferFiles;
        protected internal ulong preTransferBytes;
        protected internal bool IsUpload = true;
        protected internal ulong minimumRateKbps = 0;
        protected internal ulong ElapsedUsec;
        protected internal int rttMs = 0;
        protected internal ulong targetRateKbps = 0;
        protected internal long totalElapsedMs = 0;
        protected internal ulong totalLostBytes = 0;
        protected internal uint udpPort = 0;
        protected internal JobOrder _order = null;
        protected string msgBuffer;

        internal bool IsRemote = false;
        internal bool IsOtherInitiated = false;
        protected internal string manifestFilePath = "";

        //In Faspmanager 2.0 forward these are going to be sent after every completed transfer job
        protected internal ulong filesFailed = 0;
        protected internal ulong filesComplete = 0;

        /// <summary> TCP socket on which FaspManager writes management messages over</summary>
        private Socket writeSocket = null;
        /// <summary>
        /// Not read.
        /// </summary>
        protected bool firstTime = true;
        protected bool debugEnabled = false;

        // Persistent sessions are those that remain open to transfer additional session that need not share the 
        // same source/destination/credentials as the initial session (TCPs are not an intended part of the Network Interface)
        protected bool persistent = false;

        // Why? After stopWhenIdle() the background thread might signal end of transfer by issuing stopWhenReat()
        // Subsequently a user "stop" related request must cause the connection to be closed, so that ascp may complete
        // If only "stopWhenIdle()" is issued once then this lock will never be set and may be ignored.
        protected bool persistentSessionLocked = false;

        /// <summary>FaspManager constructor for the JobOrder classes. Use more specific
        /// constructor wherne available (i.e. FileTransferSession)</summary>
        /// <param name="order">Any subclass of JobOrder</param>
        /// <param name="jobId"> Blindly copied. It's identification supplied to fasp manager via session message
        /// Application should take care of making sure it is unique
        /// </param>
        /// <param name="debug"> Enable debugging</param>
        /// <returns>
        /// </returns>
        protected Session(JobOrder order, System.String jobId, bool debug)
		{
            _order = order;
            this.id = jobId;
			this.debugEnabled = debug;
			// The current time in milliseconds.
			this._startTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>FaspManager constructor to be used only by FaspManager itself</summary>
        /// <param name="debug"> Enable debugging</param>
        /// <returns>
        /// </returns>
        protected Session(bool debug)
        {
            this._startTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            this.debugEnabled = debug;
        }

        /// <summary>Needs to be overridden in sub-classes to indicate what to do with
        /// session object. Normally a TransferSession instance is just launched in its 
        /// own thread.
        ///</summary>
        internal virtual void  start(int port)
        {
        }

        /// <summary>
        /// Set basic transfer rate parameters.
        /// </summary>
        /// <param name="targetRate">target bandwidth rate for the session(in Kbps)
        ///</param>
        /// <param name="minimumRate">Minimum bandwidth(in Kbps)
        /// </param>
        /// <param name="policy">Policy to be followed while transferring
        /// </param>
        internal virtual void  setRate(int targetRate, int minimumRate, Policy policy)
        {
            Logger.Log(TraceEventType.Information, id + " - Setting rate parameters. target=" + targetRate +
                                                   " minimum=" + minimumRate + " policy=" + policy);
                if (state == SessionState.FINISHED)
                {
                    throw new FaspManagerException("Rate Change Failed: Transfer already completed");
                }

            // The socket is attached only once ascp has connected back, so a rate change before
            // that is rejected instead of queued.
            if (writeSocket != null)
            {
                FaspMessage msg = new FaspMessage(id);
                msg.setType("RATE");
                msg.addField("Rate", targetRate.ToString());
                msg.addField("MinRate", minimumRate.ToString());
                String stringPolicy = null;
                // Both FAIR and HIGH are sent to ascp as "Adaptive". Reading a message back maps
                // "Adaptive" to FAIR, and HIGH is reported only through Priority 1 in
                // getSessionStats.
                switch (policy)
                {
                        
                    case Policy.FAIR:
                        stringPolicy = "Adaptive"; break;
                    
                    case Policy.HIGH:
                        stringPolicy = "Adaptive"; break;
                    
                    case Policy.FIXED:
                        stringPolicy = "Fixed"; break;

                    case Policy.LOW:
                        stringPolicy = "Trickle"; break;
                }
                msg.addField("Adaptive", stringPolicy);
                sendMgmtMessage(msg.constructMessage());
            }
            else
            {
                throw new FaspManagerException("\nTransfer has not started yet. It is too early to change the rate. ");
            }
        }

        /// <summary> Registers a TransferListener to the session.</summary>
        public void  addListener(TransferListener listener)
        {
            _listenersList.Add(listener);
        }

        /// <summary> Remove a listener from the session. </summary>
        public void  removeListener(TransferListener listener)
        {
            this._listenersList.Remove(listener);
        }

        /// <summary> Close worker thread. Force ascp to stop if it is still running. This 
        /// method is registered as a shutdown hook for the main thread to  ensure 
        /// all transfer sessions are finished before SDK exits.</summary>
        internal void  close()
        {
            // Closing the socket first makes ascp exit, and then the failure path reports
            // SESSION_ERROR unless the session already ended.
            writeSocket.Close();
            // After closing this socket ascp will die (if it wasn't dead already) and SDK cleanup will be triggered
            handleAscpCrash();
        }

        /// <summary>Method called by FaspManager to cancel a transfer that is in session__Progress.</summary>
        internal virtual void  cancel()
        {
            Logger.Log(TraceEventType.Information, id + " - Cancelling the session");
            if (state == SessionState.FINISHED || state == SessionState.FAILED)
            {
                throw new FaspManagerException("Transfer already completed. Cannot cancel it anymore.");
            }

            if (writeSocket != null)
            {
                FaspMessage msg = new FaspMessage(id);
                msg.setType("CANCEL");
                sendMgmtMessage(msg.constructMessage());
            }
            else
            {
                throw new FaspManagerException("The channel has not been connected. It is too early to cancel the job.");
            }
        }

        /// <summary>Method called by FaspManager to stop a session</summary>
        internal virtual void  stop()
        {
            Logger.Log(TraceEventType.Information, id + " - Stopping the session");
            if (state == SessionState.FINISHED || state == SessionState.FAILED)
            {
                throw new FaspManagerException("Transfer already completed. Cannot stop it anymore.");
            }

            if (writeSocket != null)
            {
                FaspMessage msg = new FaspMessage(id);
                msg.setType("DONE");
                sendMgmtMessage(msg.constructMessage());
            }
            else
            {
                throw new FaspManagerException("The channel has not been connected. It is too early to stop the job.");
            }
        }

        /// <summary>
        /// Version of stop() that does not disrupt persistent sessions
        /// </summary>
        internal virtual void  stopWhenIdle()
        {
            Logger.Log(TraceEventType.Information, id + " - Stopping the session with 'linger' option");
            if (state == SessionState.FINISHED || state == SessionState.FAILED)
            {
                throw new FaspManagerException("Transfer already completed. Cannot stop it anymore.");
            }

            if (writeSocket != null)
            {
                FaspMessage msg = new FaspMessage(id);
                msg.setType("DONE");
                msg.addField("Operation", "Linger"); // don't kill session
                sendMgmtMessage(msg.constructMessage());
            }
            else
            {
                throw new FaspManagerException("The channel has not been connected. It is too early to stop the job.");
            }

            // Set only after the linger DONE was sent. If the send failed with an exception, the
            // lock stays unset.
            persistentSessionLocked = true;
        }

        /// <summary>Method to invoke when Socket error thrown for FaspManager killed by user</summary>
        internal abstract void handleAscpCrash();

        /// <summary>
        /// Returns whether the session has completed in any fashion (error or success)
        /// </summary>
        /// <returns></returns>
        public bool isFinished()
        {
            return state == SessionState.FAILED || state == SessionState.FINISHED;
        }

        /// <summary>Gets the current unique string identifying a TransferSession</summary>
        /// <returns> Session Id </returns>
        public string getId()
        {
            return id;
        }

        /// <summary> Gets the byte offset to the end of the last range of contiguous bytes written to the file system for the transfer.</summary>
        /// <returns> Total number of bytes transferred so far</returns>
        public long getTotalTransferredBytes()
        {
            // Checked conversion: a value above long.MaxValue throws OverflowException.
            return Convert.ToInt64(TransferBytes);
        }

        /// <summary>
        /// Internal method to retrieve socket handle for this one transfer session
        /// </summary>
        internal Socket getWriteSocket()
        {
            return writeSocket;
        }

        /// <summary>Fetch current/assigned session ID. SessionId is initially "" until the transfer starts(and 
        /// ascp initializes itself and sends its SessionId). It is the same value returned by 
        /// Ascp_GetAgent().asession in the Java API.
        ///</summary>
        ///<returns>session identification of the transfer session object</returns>
        public string getSessionId()
        {
            return SessionId;
        }

        /// <summary> Get the Cookie for the transfers session.</summary>
        /// <returns>Session cookie if session was created with cookie parameter</returns>
        public string getCookie()
        {
            return Cookie;
        }

        /// <summary>
        /// Public method to change current cookie string for a session.
        /// This is provided for Norbenor NGI front-ends. It is effective when
        /// for Persistent connections
        /// </summary>
        /// <param name="userCookie"></param>
        public void setCookie(string userCookie)
        {
            this.Cookie = userCookie;
        }

        /// <summary>
        /// Associate a local File I/O  socket with this session
        /// Every transfer session occupies one immediate socket connect() and one
        /// immediate accept() in the same thread.
        /// </summary>
        internal void setWriteSocket(Socket skt)
        {
            writeSocket = skt;
        }

        internal virtual void processReadData(string message)
        {
        }

        /// <summary> Send FASP protocol management message to remote ascp's TCP management port</summary>
        /// <param name="msg">
        /// </param>
        protected virtual bool sendMgmtMessage(string msg)
        {
            // Messages are encoded as UTF-8, as they are read, so non-ASCII paths are sent as they
            // are.
            byte[] encodedMessage = new UTF8Encoding().GetBytes(msg);
            // Send failures are logged and reported as false rather than thrown. The callers in
            // this class ignore the result.
            try
            {
                writeSocket.Send(encodedMessage);
            }
            catch (SocketException e)
            {
                Logger.Log(TraceEventType.Error, " - Failed sending the management message. " + e.Message);
                return false;
            }
            catch (ObjectDisposedException e)
            {
                Logger.Log(TraceEventType.Error, id + " - Failed sending the management message. " + e.Message);
                return false;
            }
            return true;
        }

        //getters and setters
        public ulong getBandwidthCapKbps()
        {
            return this.bandwidthCapKbps;
        }

        public string getErrDescription()
        {
            return this.errDescription;
        }

        public int getErrCode()
        {
            return this.errNum;
        }

        public string getHost()
        {
            return this.Host;
        }

        public ulong getMinumumRateKbps()
        {
            return this.minimumRateKbps;
        }

        public Policy getPolicy()
        {
            return this.Adaptive;
        }

        /// <summary> Return the Round trip time for the current transfer
        /// 
        /// </summary>
        /// <returns> Round trip WAN delay in milliseconds
        /// 
        /// </returns>
        /// Returns the round trip delay (ie. Path rtt/2) for this transfer.
        /// A round trip delay of 0 means that either rtt is not defined or that
        /// the path value has not yet been communicated by the remote peer.
        ///It may be to early in the transfer.
        public int getRttMs()
        {
            // Returns Delay from the messages. rttMs is not used.
            return Convert.ToInt32(this.Delay);
        }

        /// <summary>
        /// Get the start time of the transfer in milliseconds
        /// </summary>
        public long getStartTime()
        {
            return this._startTime;
        }

        public SessionState getState()
        {
            return this.state;
        }

        /// <summary> Get target transfer rate for the job that this session is managing</summary>
        /// <returns> Target transfer rate of the session in Kbps.</returns>
        public ulong getTargetRateKbps()
        {
            return targetRateKbps;
        }

        public String getToken()
        {
            return Token;
        }

        /// <summary>
        /// For Faspmanager 2.0 compatibility, modify for mavin sdk compatibility
        /// </summary>
        /// <returns></returns>
        public long getTotalElapsedMs()
        {
            return Convert.ToInt64(this.ElapsedUsec / 1000);
        }

        /// <summary>
        /// returns the total number of lost bytes during the transfer session
        /// </summary>
        /// <returns></returns>
        public ulong getTotalLostBytes()
        {
            return this.totalLostBytes;
        }

        /// <summary>
        /// For Faspmanager 2.0 compatibility. Returns the number of file bytes written.
        /// </summary>
        /// <returns></returns>
        public ulong getTotalWrittenBytes()
        {
            return this.FileBytes;
        }

        /// <summary> Returns the user id of owner transferring/receiving files</summary>
        /// <returns> TransferSession owner user</returns>
        public string getUser()
        {
            return this.User;
        }

        public uint getUdpPort()
        {
            return this.udpPort;
        }

        /// <summary> Returns whether this is a remote transfer or not.</summary>
        public bool isRemote()
        {
            return this.IsRemote;
        }

        /// <summary> Return whether this is an upload or download</summary>
        public bool isUpload()
        {
            return this.IsUpload;
        }

        //private methods
        /// <summary>
        /// This will only be necessary is SessionIDs are used as UserStrs 
        /// Or we need it in FaspManager to schedule postprocessing operation like sending status events etc
        /// </summary>
        /// <param name="userStr">First time session ID is known after ascp returns a message</param>
        internal void setUserStr(String userStr)
        {
            this.id = userStr;
        }

        internal void addSource(System.String sourcePath, System.String destPath, long startByte, long endByte)
        {

            Logger.Log(TraceEventType.Information, id + " - adding source: " + sourcePath + " dest: " + destPath);
            // Adding or cancelling paths is allowed only on persistent sessions. This check comes
            // before the state and socket checks.
            if (!persistent)
                throw new FaspManagerException("Cannot add source path to a non persistent session");
            if (state == SessionState.FINISHED || state == SessionState.FAILED)
            {
                throw new FaspManagerException("Transfer already completed. Cannot add path.");
            }

            if (writeSocket != null)
            {
                FaspMessage msg = new FaspMessage(id);
                msg.setType("START");
                msg.addField("Source", sourcePath);
                msg.addField("Destination", destPath);
                // A byte range is sent only when one end is non-zero. A zero bound is left blank,
                // so 0 and 500 become ":500", and 100 and 0 become "100:".
                if (startByte != 0L || endByte != 0L)
                {                    
                    String range = "";
                    range += startByte == 0L ? "" : startByte.ToString();
                    range += ":";
                    range += endByte == 0L ? "" : endByte.ToString();
                    msg.addField("FileBytes", range);
                }
                sendMgmtMessage(msg.constructMessage());
            }
            else
            {
                throw new FaspManagerException("The channel has not been connected. It is too early to cancel the job.");
            }

        }

        internal void cancelSource(System.String sourcePath)
        {
            Logger.Log(TraceEventType.Information, id + " - canceling source: " + sourcePath);
            if (!persistent)
                throw new FaspManagerException("Cannot cancel source path in a non persistent session");
            if (state == SessionState.FINISHED || state == SessionState.FAILED)
            {
                throw new FaspManagerException("Transfer already completed. Cannot cancel path.");
            }

            if (writeSocket != null)
            {
                FaspMessage msg = new FaspMessage(id);
                msg.setType("STOP");
                msg.addField("Source", sourcePath);
                sendMgmtMessage(msg.constructMessage());
            }
            else
            {
                throw new FaspManagerException("The channel has not been connected. It is too early to cancel the job.");
            }
        }

        /// <summary>
        /// FaspManager use only.Called from Mgmt interface, when remote side is asking this node to make a 
        /// session persistent. NOT described in our APIs 
        /// Session used to setSourceDestParams() followed by start()/done() pairs
        /// In case of errors start command returns back to client where from mgmt remote connection was established
        /// although json session->persistent_capable==false in Norbenor Connect does mean persistence not supported, it 
        /// rather refers to the fact that client disconnect does not kill session. Probably remove this and always make 
        /// sessions persistent. The APIs mentioned above need to be tested
        /// </summary>
        internal void setPersistent(bool p)
        {
            // The parameter is not read. Every call makes the session persistent, and nothing here
            // clears it.
            persistent = true;
        }

        /// <summary>
        /// Internal getter for the persistent session lock.
        /// When set to non-false we don't honor a client disconnect event to decide when to end a session
        /// </summary>
        /// <returns></returns>
        internal bool getPersistentSessionLocked()
        {
            return persistentSessionLocked;
        }
    }
}

namespace Norbenor.Transfer
{
    /// <summary> This is the class which defines the session for an Norbenor solo-transfer. That is a transfer which does not involves another ascp daemon. The given instance should be passed to the start() method of FaspManager for starting the transfer.
    ///
    /// </summary>
    class FileTransferSession : Session
    {
        private bool _newFileObserved = false;
        private FileStats tempActiveFileStats = null;
        private FileStats currentFileStats = null;

        System.DateTime startTime;  //start time of the file transfer session

        /// <summary> Current file stats</summary>
        private Hashtable _fileStatsList = new Hashtable();

        // FaspManager message type of latest msg processed
        string currMsgType = null;
        private string Destination = "";
        private string Source = "";
        private FaspManager _fm = null;

        internal FileTransferSession(bool debugEnabled)
            : base(debugEnabled)
        {
            Operation = "Transfer";
            startTime = System.DateTime.Now;
        }

        internal FileTransferSession(JobOrder order, FileTransferListener listener, String jobId, bool debugEnabled)
            : base(order, jobId, debugEnabled)
        {
            if (listener != null)
            {
                Logger.Log(TraceEventType.Verbose, id + " - Adding a job listener");
                this.addListener(listener);
            }

            Operation = "Transfer";
            startTime = System.DateTime.Now;
            this.state = SessionState.SUBMITTED;
        }

        internal void setFM(FaspManager fm)
        {
            _fm = fm;
        }

        /// <summary> Method to start the transfer. In case of solo-transfer the ascp daemon is started  locally. Call this method if there is a need to start the session separately, that is , iff  the session was not registered with a FaspManager instance by calling the startSoloTransfer() method prior to this call.</summary>
        internal override void start(int port)
        {
            // cmd[0] is the executable and the rest are its arguments. Arguments are joined with
            // single spaces without quoting, so values with spaces must already be quoted.
            // LocalFileLocation.addPath does this for paths.
            String[] cmd = _order.buildCommand(port, getId());
            String binPath = cmd[0];
            String[] args = new String[cmd.Length - 1];
            Array.Copy(cmd, 1, args, 0, cmd.Length - 1);

            String argsStr = "";
            // In debug mode "-DD" is placed before all arguments built by the order.
            if (debugEnabled)
                argsStr += "-DD ";
            foreach (String arg in args)
                argsStr += arg + " ";

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = true;
            startInfo.Arguments = argsStr;
            startInfo.FileName = binPath;
            startInfo.UseShellExecute = false;

        // Note: for client upload special case, the password must be of the destination
        String sessionPassword;
        // Credentials go through the environment and not the command line. The password comes from
        // the remote side: the destination on upload and the source on download. That side must be
        // a RemoteFileLocation or the cast throws.
        if (_order.isUpload())
        {
          sessionPassword = ((RemoteFileLocation) _order.getDestination()).getPassword();
        }
        else
        {
          sessionPassword = ((RemoteFileLocation) _order.getSource()).getPassword();
        }
        
            startInfo.EnvironmentVariables.Add("NORBENOR_SCP_PASS", sessionPassword);
            
            // Optional credentials are set only when they are non-empty, so an empty value never
            // overrides a variable inherited from the parent environment.
            if (_order.getXferParams().cookie != null && _order.getXferParams().cookie.Length > 0)
            {
              startInfo.EnvironmentVariables.Add("NORBENOR_SCP_COOKIE", _order.getXferParams().cookie);
            }
            
            if (_order.getXferParams().token != null && _order.getXferParams().token.Length > 0)
            {
              startInfo.EnvironmentVariables.Add("NORBENOR_SCP_TOKEN", _order.getXferParams().token);
            }
            
            if (_order.getXferParams().contentProtectionPassphrase != null && _order.getXferParams().contentProtectionPassphrase.Length > 0)
            {
              startInfo.EnvironmentVariables.Add("NORBENOR_SCP_FILEPASS", _order.getXferParams().contentProtectionPassphrase);
            }


            
            Logger.Log(TraceEventType.Information, id + " - Launching  " + binPath + " " + argsStr);
            Process process;
            try
            {
                // The process handle is not kept. Progress and exit are followed only through the
                // management socket.
                process = Process.Start(startInfo);
                process.Dispose();

            }
            catch (Exception e)
            {
                throw new FaspManagerException("SessionID: " + id + "Failed to start the transfer. Check Environment::NorbenorScpPath", e);
            }
        }

        /// <summary>
        /// Get name of the file currently being transferred.
        /// </summary>
        /// <returns>If session is persistent it will return the first file from the first transfer
        /// </returns>
        public string getCurrentFile()
        {
            if (currentFileStats == null)
                return null;
            return currentFileStats.name;
        }

        internal override void handleAscpCrash()
        {
            // Guard so the error is raised only once. The application was already told through
            // DONE or ERROR if the session had finished.
            if (state == SessionState.FAILED || state == SessionState.FINISHED)
                return; // app already informed

            state = SessionState.FAILED;
            errDescription = "ascp terminated prematurely";
            errNum = 11;
            // Only a file still in transfer is marked failed. Files that finished or already
            // failed keep their own result.
            if (currentFileStats != null && currentFileStats.state == FileState.TRANSFERRING)
            {
                currentFileStats.state = FileState.FAILED;
                currentFileStats.errCode = 11;
                currentFileStats.errDescription = "Internal error";
            }
            invokeListener(TransferEvent.SESSION_ERROR);
        }

        protected virtual void invokeListener(TransferEvent evnt)
        {
            // Listeners are called on a snapshot copy, so a listener may add or remove listeners
            // during the callback without breaking the loop.
            System.Collections.ArrayList listenerList = new ArrayList(this._listenersList);
            SessionStats stats = getSessionStats();
            FileStats fStats = currentFileStats;

            Logger.Log(TraceEventType.Verbose, id + " - Invoking listeners. Event: " + evnt);
            for (int i = 0; i < listenerList.Count; i++)
            {
                FileTransferListener currListener = (FileTransferListener)listenerList[i];
                if (currListener != null)
                {
                    // Each listener gets its own clones, so one listener changing its stats does
                    // not affect the others or the session.
                    currListener.fileSessionEvent(evnt, stats.Clone(), (currentFileStats == null ? null : currentFileStats.Clone()));
                }
            }

            // After a terminal event the session is removed from the manager. This runs after
            // every listener has been called, so listeners still see the session as registered.
            if (evnt == TransferEvent.SESSION_STOP || evnt == TransferEvent.SESSION_ERROR)
                _fm.removeCompletedSession(getWriteSocket());
        }

        private void cleanFinishedFileStats()
        {
            /* FaspManager: I don't think we need this, there is not much memory in use in the sesssion anymore*/
        }

        public FileStats getCurrentFileStats()
        {
            if (currentFileStats == null)
                return null;
            return currentFileStats.Clone();
        }

        internal override void processReadData(string rawMsgString)
        {
            String msgstring = null;

            msgBuffer += rawMsgString;
            int posStart = 0;

            // Each management message ends with a blank line ("\n\n"). A socket read can hold part
            // of a message or several messages, so text is added to msgBuffer and only complete
            // messages are cut off. Whatever follows the last "\n\n" stays in the buffer for the
            // next read. For example, "A\n\nB" processes "A" and keeps "B".
            while (msgBuffer.IndexOf("\n\n") != -1)
            {
                posStart = msgBuffer.IndexOf("\n\n");
                msgstring = msgBuffer.Substring(0, posStart);
                // Skip the two separator characters so the next search starts at the following
                // message.
                msgBuffer = msgBuffer.Substring(posStart + 2);

                processOneMessage(msgstring);
            }
        }
        private void processOneMessage(String message)
        {

            bool error = false;

            String[] lines = message.Split(new char[]  {'\n'}, StringSplitOptions.RemoveEmptyEntries);
            // Every message starts a fresh FileStats. File-level keys collect here and are merged
            // into _fileStatsList only after the whole message parsed without error.
            tempActiveFileStats = new FileStats();
            foreach (String line in lines)
            {

                int idxNeedle = line.IndexOf(":");
                // A line with no colon is accepted only as the version banner. Any other such line
                // marks the whole message as unparsed. Fields already applied to the session stay
                // applied, but file stats are not committed and listeners are not told.
                if (idxNeedle == -1)
                {
                    if (line.Contains("FASPMGR"))
                    {
                        version = line;
                    }
                    else
                    {
                        error = true;
                    }
                    continue;
                }

                string key = line.Substring(0, idxNeedle).Trim();
                // This skips the colon and one more character, assuming a space follows it. For
                // example, "Rate: 100" gives key "Rate" and value "100". Trim also removes a stray
                // leading character from the value.
                string value = line.Substring(idxNeedle + 2).Trim();

                if (key == "Type")
                    currMsgType = value;

                this.updateFASPSessionData(key, value);
            }

            Logger.Log(TraceEventType.Verbose, id + " - Processing " + currMsgType + " message\n" + message);
            if (error)
            {
                Logger.Log(TraceEventType.Warning, id + " - Errors parsing the management message: " + message);
            }
            else
            {
                // The order matters. Committing first sets currentFileStats and _newFileObserved,
                // which notifyListeners reads to choose between FILE_START and PROGRESS. The flag
                // is then reset so that only the first STATS message for a file reports
                // FILE_START. Finished entries are pruned only after listeners have seen them.
                commitTempActiveFileStats();
                tempActiveFileStats = null;
                notifyListeners(currMsgType);
                _newFileObserved = false;
                cleanupFileStatsList();
            }
        }

        private void cleanupFileStatsList()
        {
            // The keys are copied first because removing entries while enumerating a Hashtable
            // throws.
            string[] keys = new string[_fileStatsList.Keys.Count];
            _fileStatsList.Keys.CopyTo(keys, 0);

            foreach (string key in keys)
                if (((FileStats)_fileStatsList[key]).state == FileState.FINISHED)
                    _fileStatsList.Remove(key);
        }

        private void notifyListeners(string currMsgType)
        {

            TransferEvent evnt;
            switch (currMsgType)
            {
                case "INIT" : evnt = TransferEvent.CONNECTING;break;
                case "SESSION" : evnt = TransferEvent.SESSION_START; break;
                case "NOTIFICATION" : evnt = TransferEvent.RATE_MODIFICATION; break;
                    // FASPMGR-66 Can use _newFileObserved instead of state == STARTED 
                case "STATS" : evnt = _newFileObserved ? TransferEvent.FILE_START : TransferEvent.PROGRESS; break;
                // Running totals that listeners receive through SessionStats. They are counted per
                // message, so a repeated STOP for the same file is counted twice.
                case "STOP" : evnt = TransferEvent.FILE_STOP; filesComplete++; break;
                case "FILEERROR": evnt = TransferEvent.FILE_ERROR; filesFailed++; break;
                case "ERROR" : evnt = TransferEvent.SESSION_ERROR; break;        
                case "DONE" : evnt = TransferEvent.SESSION_STOP; break;
                // Message types with no matching event, such as QUERY or START, update state
                // silently and notify no one.
                default : return;
            }
            invokeListener(evnt);
        }

        private void updateFASPSessionData(string key, string value)
        {
            switch (key)
            {
                case "Adaptive":
                    if (value.Equals("Adaptive"))
                        Adaptive = Policy.FAIR;
                    else if (value.Equals("Fixed"))
                        Adaptive = Policy.FIXED;
                    else if (value.Equals("Trickle"))
                        Adaptive = Policy.LOW;
                    break;
                case "ArgScansAttempted": break;
                case "ArgScansCompleted": break;
                case "BWMeasurement":
                    BWMeasurement = System.Convert.ToUInt32(value);break;
                case "BlockInfo": BlockInfo = value; break;
                case "Bytescont": updateTempActiveFileStats(key, value); break;
                // The Code field means a per-file error only inside FILEERROR messages. Otherwise
                // it is the session code. This depends on the Type line coming before Code in the
                // message, because currMsgType is set while parsing.
                case "Code": // Can be both 'INIT'-code-'OK' and error
                    if (currMsgType == "FILEERROR")
                        updateTempActiveFileStats(key, value);
                    else
                        errNum = System.Convert.ToInt16(value);
                    break;
                case "Cookie": Cookie = value; break;
                case "Delay": Delay = System.Convert.ToUInt32(value); break;
                case "Description": if (currMsgType == "FILEERROR") updateTempActiveFileStats(key, value); else errDescription = value; break;
                case "Destination": Destination = value; break;
                case "Direction":
                    Direction = value;
                    if (Direction == "Receive")  // confirmed in sample message sent when proving -M 0  (receive mode)
                        IsUpload = false;
                    else
                        IsUpload = true;
                    break;
                case "DiskInfo": DiskInfo = value; break;
                case "Elapsedusec": ElapsedUsec = System.Convert.ToUInt64(value); break;
                case "Encryption" :
                    if( value == "Yes" )
                          Encryption = true ;
                    // Only "Yes" sets encryption. Later messages never clear it.
                    break;  // there is encryption = {key, no-encryption} only known update, otherwise no-encryption
                case "EndByte": updateTempActiveFileStats(key, value); break;
                case "FileBytes":
                    FileBytes = System.Convert.ToUInt64(value); 
                    break;
                case "File": updateTempActiveFileStats(key, value); break;
                case "FileScansCompleted": break;
                case "Host": Host = value; break;
                case "Loss": totalLostBytes =  System.Convert.ToUInt64(value); break;
                case "ManifestFile": manifestFilePath = value; break;
                case "MinRate": 
                    try {
                        // A malformed rate keeps the previous value instead of failing the whole
                        // message. Other numeric fields have no such guard and would throw.
                        minimumRateKbps = System.Convert.ToUInt64(value); 
                    }    
                    catch (Exception e) { // ignore if input is not valid
                    }
                    break;
                case "Operation": Operation = value; break;
                case "Password": Password = value;  break;
                case "PathScansAttempted": break;
                case "PMTU": PMTU = value; break;
                case "Policy": break;
                case "Port": udpPort = System.Convert.ToUInt32(value); break;
                case "PreTransferBytes": preTransferBytes = System.Convert.ToUInt64(value); break;
                case "PreTransferDirs": break;
                case "PreTransferSpecial": break;
                case "PreTransferFiles": preTransferFiles = System.Convert.ToUInt64(value); break;
                case "Priority": priority = System.Convert.ToUInt32(value);  break;
                case "Progress": Progress = value; break;
                case "Query": Query = value; break;
                case "QueryResponse": QueryResponse = value; break;
                case "Rate": 
                    try {
                        targetRateKbps = System.Convert.ToUInt64(value); 
                    }	
                    catch (Exception e) { // ignore if input is not valid
                    }
                    break;
                case "Remote" : if (value == "Yes") IsRemote = true; else IsRemote = false; break;
                case "ServiceLevel": bandwidthCapKbps = System.Convert.ToUInt64(value); break;
                // Only the first SessionId reported is kept, so the id stays fixed for the life of
                // a persistent session.
                case "SessionId":  if( SessionId == "") SessionId = value; break;
                case "Size": updateTempActiveFileStats(key, value); break;
                case "Source": Source = value; break;
                case "StartByte": updateTempActiveFileStats(key, value); break;
                case "Token": Token = value;  break;
                case "TransferBytes": TransferBytes = System.Convert.ToUInt64(value); break;
                case "TransfersAttempted": break;
                case "TransfersPassed": break;
                case "TransfersSkipped": break;
                case "Type":
                    currMsgType = value;
                    // The Type field drives the session state. Types not listed, such as
                    // NOTIFICATION, leave the state as it was.
                    if (value == "DONE")
                        state = SessionState.FINISHED;
                    else if (value == "ERROR")
                        state = SessionState.FAILED;
                    else if (value == "INIT")
                        state = SessionState.CONNECTING;
                    else if (value == "QUERY")
                        state = SessionState.AUTHENTICATING;
                    else if (value == "SESSION")
                        state = SessionState.STARTED;
                    else if (value == "STATS" || value == "STOP" || value == "START" || value == "FILEERROR")
                        state = SessionState.TRANSFERRING;
                    if (value == "ERROR" || value == "DONE")
                    {
                        cleanUp();
                    }
                    // The Type is also copied into the pending file stats so that the file state
                    // follows the message kind.
                    updateTempActiveFileStats(key, value);
                    break;
                case "User": User = value; break;
                // UserStr fills the id only when the caller supplied none. An id given at
                // construction always wins.
                case "UserStr": if (id == null || id.Length == 0 ) id = value; break;
                case "Written": updateTempActiveFileStats(key, value); break;
                default: Logger.Log(TraceEventType.Warning, id + " - Unknown key: " + key); break;
            }
        }

        private void updateTempActiveFileStats(string key, string value)
        {
            switch (key)
            {
                case "Bytescont":
                    tempActiveFileStats.contiguousBytes = System.Convert.ToInt64(value);
                    break;
                case "Code":
                    tempActiveFileStats.errCode = System.Convert.ToInt32(value);
                    break;
                case "Description":
                    tempActiveFileStats.errDescription = value;
                    break;
                case "File":
                    tempActiveFileStats.name = value;
                    break;
                case "Size":
                    tempActiveFileStats.sizeBytes = System.Convert.ToInt64(value);
                    break;
                case "StartByte":
                    tempActiveFileStats.startByte = System.Convert.ToInt64(value);
                    break;
                case "EndByte":
                    tempActiveFileStats.endByte = System.Convert.ToInt64(value);
                    break;
                // Other types leave the file state at its default. In a merge that default still
                // overwrites the stored state.
                case "Type":
                    if (value == "FILEERROR")
                    {
                        tempActiveFileStats.state = FileState.FAILED; //error
                    }
                    else if (value == "STOP")
                    {
                        tempActiveFileStats.state = FileState.FINISHED;
                    }
                    else if (value == "STATS")
                    {
                        tempActiveFileStats.state = FileState.TRANSFERRING;
                    }
                    break;
                case "Written":
                    tempActiveFileStats.writtenBytes = System.Convert.ToInt64(value);
                    break;
            }
        }

        private void commitTempActiveFileStats()
        {
            FileStats tempFileStats = tempActiveFileStats;
            // Messages without a File field, such as INIT or SESSION, leave currentFileStats
            // unchanged.
            if (tempFileStats.name == null || tempFileStats.name.Length == 0)
                return;
            
            if (this._fileStatsList.ContainsKey(tempFileStats.name))
            {
                FileStats storedFileStat = (FileStats)_fileStatsList[tempFileStats.name];
                storedFileStat.name = tempFileStats.name;
                storedFileStat.errCode = tempFileStats.errCode;
                storedFileStat.state = tempFileStats.state;
                // A zero counter in the message is treated as "not sent" and keeps the stored
                // value. The name, error code and state are always overwritten, even when they are
                // zero or the default.
                if (tempFileStats.contiguousBytes != 0) storedFileStat.contiguousBytes = tempFileStats.contiguousBytes;
                if (tempFileStats.sizeBytes != 0) storedFileStat.sizeBytes = tempFileStats.sizeBytes;
                if (tempFileStats.startByte != 0) storedFileStat.startByte = tempFileStats.startByte;
                if (tempFileStats.endByte != 0) storedFileStat.endByte= tempFileStats.endByte;
                if (tempFileStats.writtenBytes != 0) storedFileStat.writtenBytes = tempFileStats.writtenBytes;
                currentFileStats = storedFileStat;
            }
            else
            {
                // The first message naming a file stores this object itself, not a copy. Later
                // messages for the same name merge into it.
                _fileStatsList.Add(tempFileStats.name, tempFileStats);
                _newFileObserved = true;
                currentFileStats = tempFileStats;
            }
        }

        private void cleanUp()
        {
        }

        public String getSourcePath()
        {
            return Source;
        }

        public String getDestinationPath()
        {
            return Destination;
        }

        /// <summary> Method to get information about the transfer job that this session is managing. The returned SessionStats includes session level information that aren't available from SessionInfo. (E.g: Errorcode, Errordescription, Bytes loss etc).
        ///
        /// </summary>
        public SessionStats getSessionStats()
        {
            // A new snapshot is built on every call, so changing it does not affect the session.
            SessionStats infoObject = new SessionStats();
            infoObject.BandwidthCapKbps = this.bandwidthCapKbps;
            infoObject.Cookie = this.Cookie;
            infoObject.DelayMs = this.Delay;
            infoObject.DestPath = this.Destination;
            infoObject.SourcePaths = this.Source;
            infoObject.Direction = this.Direction;
            infoObject.Encryption = this.Encryption;
            infoObject.ErrorCode = this.errNum;
            infoObject.ErrorDescription = this.errDescription;
            infoObject.FilesComplete = this.filesComplete;
            infoObject.FilesFailed = this.filesFailed;
            infoObject.Host = this.Host;
            infoObject.Id = this.id;
            infoObject.MeasuredLinkRateKbps = this.BWMeasurement;
            infoObject.MinRateKbps = this.minimumRateKbps;
            infoObject.Policy = this.Adaptive;
            // Priority 1 is reported as Policy.HIGH whatever Adaptive policy ascp reported.
            if (this.priority == 1)
                infoObject.Policy = Policy.HIGH;
            infoObject.PreCalcTotalBytes = this.preTransferBytes;
            infoObject.PreCalcTotalFiles = this.preTransferFiles;
            infoObject.Remote = this.IsRemote;
            infoObject.StartTime = this.startTime;
            infoObject.State = this.state;
            infoObject.TargetRateKbps = this.targetRateKbps;
            infoObject.Token = this.Token;
            infoObject.TotalWrittenBytes = this.FileBytes;
            infoObject.TotalLostBytes = this.totalLostBytes;
            infoObject.TotalTransferredBytes = this.TransferBytes;
            infoObject.UdpPort = this.udpPort;
            infoObject.User = this.User;
            infoObject.ElapsedUSec = this.ElapsedUsec;
            infoObject.ManifestFilePath = this.manifestFilePath;
            infoObject.OtherInitiated = this.IsOtherInitiated;

            return infoObject;
        }
    }
}
