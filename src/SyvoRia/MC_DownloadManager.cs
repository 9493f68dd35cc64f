/*
 * Runs one HTTP request at a time on a worker thread while the caller blocks. A DownloadURL
 * overload stores its arguments in the shared requestParams, starts DownloaderThread and waits on
 * downloadThreadFinishedEvent. It then rethrows any stored exception or returns the collected
 * text. The worker opens a data connection through the connection manager and reads its proxy
 * settings. It opens WinINet handles, sends a GET or an XML POST with conditional headers, checks
 * the status, follows at most one redirect by re-running itself, and streams the body to a file, a
 * caller's MemoryStream or a string. A 45-second timer is re-armed before each blocking step; when
 * it fires, or when Abort is called, the handles are closed so blocked calls fail, and a 5-second
 * timer then aborts the thread if it has not finished.
 */
using System;
using System.Threading;
using System.IO;
using System.Net;
using System.Text;
using System.Runtime.InteropServices;
using OpenNETCF.Runtime.InteropServices;

namespace SyvoRia
{
	/// <summary>
	/// Used only through Instance, because the static timers, thread, event and requestParams are
	/// set up for a single object; each DownloadURL call blocks until its request ends.
	/// </summary>
	public class MC_DownloadManager
	{
		#region Constants

		/// <summary>
		/// Size of the reusable buffer httpGetBuffer; each InternetReadFile call asks for at most
		/// this many bytes, and the progress event first fires once the running total reaches it.
		/// </summary>
		private static readonly uint INTERNETREAD_BLOCK = 8192; // in bytes
		private static readonly string HTTP_GET_VERB = "GET";
		private static readonly string HTTP_POST_VERB = "POST";
		/// <summary>
		/// Used both as the wait limit for ConnMgrEstablishConnectionSync and as the due time of
		/// the per-step request timer, in milliseconds.
		/// </summary>
		private static uint _syncConnectTimeout = 45*1000;
		/// <summary>
		/// Grace period in milliseconds between Abort closing the handles and AbortTimeout aborting
		/// the worker thread if it is still running.
		/// </summary>
		private static uint _abortRequestTimeout = 5 * 1000;

		//INTERNET_OPEN_TYPE
		private static readonly uint INTERNET_OPEN_TYPE_PRECONFIG = 0;	// use registry configuration
		private static readonly uint INTERNET_OPEN_TYPE_PROXY = 3;

		//type of services to connect to a HINTERNET handle OF HttpConnect
		private static readonly uint INTERNET_SERVICE_HTTP = 3;

		//HttpOpenRequest Flags
		private static readonly uint INTERNET_FLAG_KEEP_CONNECTION = 0x00400000;  //keep HTTP connections alive
		private static readonly uint INTERNET_FLAG_DONT_CACHE = 0x04000000;  // don't write this item to the cache
		private static readonly uint INTERNET_FLAG_NO_AUTH = 0x00040000;  // no automatic authentication handling
		private static readonly uint INTERNET_FLAG_NO_COOKIES = 0x00080000;  // no automatic cookie handling
		private static readonly uint INTERNET_FLAG_SECURE = 0x00800000;  // use SSL/TLS (https)

		private static readonly uint HTTP_ADDREQ_FLAG_ADD = 0x20000000;

		private const int INTERNET_OPTION_PROXY_USERNAME = 43;
		private const int INTERNET_OPTION_PROXY_PASSWORD = 44;
		
		// http://msdn.microsoft.com/en-us/library/aa385328.aspx
		private static readonly uint INTERNET_ERROR_BASE = 12000;
		/// <summary>
		/// Last-error codes the send step maps to specific exceptions; any other failure code
		/// becomes a generic ConnectFailure WebException.
		/// </summary>
		private static readonly uint ERROR_INTERNET_TIMEOUT = INTERNET_ERROR_BASE + 2;
		private static readonly uint ERROR_INTERNET_NAME_NOT_RESOLVED = INTERNET_ERROR_BASE + 7;
		private static readonly uint ERROR_INTERNET_OPERATION_CANCELLED = INTERNET_ERROR_BASE + 17;

		// http://msdn.microsoft.com/en-us/library/aa384230.aspx
		private static readonly uint HTTP_QUERY_CONTENT_LENGTH = 5;
		/// <summary>
		/// Info levels passed to GetHTTPQueryInfoValue; each yields the header text, or an empty
		/// string when the response lacks that header.
		/// </summary>
		private static readonly uint HTTP_QUERY_LAST_MODIFIED = 11;
		private static readonly uint HTTP_QUERY_STATUS_CODE = 19;
		private static readonly uint HTTP_QUERY_LOCATION  = 33;
		private static readonly uint HTTP_QUERY_ETAG = 54;
		
		
		/// <summary>
		/// Connection manager calls return this on success; InitConnection also accepts a Connected
		/// status when the return code differs.
		/// </summary>
		private static readonly int S_OK = 0;
		
		/// <summary>
		/// Destinations tried in order by InitConnection: the second one is used only when the
		/// first cannot be reached.
		/// </summary>
		private readonly System.Guid IID_DestNetInternet = new Guid("436ef144-b4fb-4863-a041-8f905a62c572");
		private readonly System.Guid IID_DestNetCorp     = new Guid("a1182988-0d73-439e-87ad-2a5b369f808b");

        private static readonly string httpUserAgent = "DratarelClient/1.10.2";

		#endregion

		#region Private statics

		/// <summary>
		/// Static so the timers, worker thread and completion event are reachable from the static
		/// timer callbacks and from DownloaderThread.
		/// </summary>
		private static Timer timerRequestTimeout = null;
		private static Timer abortRequestTimeout = null;
		private static MC_DownloadManager instance = null;
		private static Thread downloadThread = null;
		private static ManualResetEvent downloadThreadFinishedEvent = null;
		/// <summary>
		/// Hand-off between caller and worker: DownloadURL fills it before starting the thread, the
		/// worker writes Result or Exception, and the caller reads them after the finished event is
		/// set. The worker also overwrites URL on a redirect.
		/// </summary>
		private static URLRequestParams requestParams = new URLRequestParams();

		#endregion

		#region Inner helper classes

		/// <summary>
		/// Tells the connection manager which ConnMgrConnectionInfo fields are valid; only
		/// GuidDestNet is ever set here.
		/// </summary>
		[Flags]
		private enum ConnMgrParam
		{
			GuidDestNet	 = 0x00000001,
			MaxCost		 = 0x00000002,
			MinRcvBw	 = 0x00000004,
			MaxConnLatency = 0x00000008
		}

		/// <summary>
		/// Used both in the connection request and in SetUserInteractiveMode to change the priority
		/// of a live connection.
		/// </summary>
		private enum ConnMgrPriority
		{
			UserInteractive       = 0x8000, //very high priority
			UserIdle              = 0x2000, //high priority
			HighPriorityBackground= 0x200,
			LowPriorityBackground = 0x8
		}

		[Flags]
		private enum ConnMgrProxy
		{
			NoProxy     = 0,
			Http        = 0x00000001,  // HTTP proxy
			Wap         = 0x00000002,  // WAP proxy
			Socks4      = 0x00000004,  // SOCKS4 proxy
			Socks5      = 0x00000008   // SOCKS5 proxy
		}

		private enum ConnMgrStatus
		{            
			Unknown = 0,

			/* For a particular connection request */
			/* Request connection was successful */
			Connected = 0x0010,
			Suspended = 0x0011,

			/* Request connection was unsuccessful */
			Disconnected           = 0x0020,
			ConnectionFailed       = 0x0021,
			ConnectionCanceled     = 0x0022,
			ConnectionDisabled     = 0x0023,
			NoPathToDestination    = 0x0024,
			WaitingForPath         = 0x0025,
			WaitingForPhone        = 0x0026,
			PhoneOff               = 0x0027,
			ExclusiveConflict      = 0x0028,
			NoResources            = 0x0029,
			ConnectionLinkFailed   = 0x002A,
			AuthenticationFailed   = 0x002B,
			NoPathWithProperty     = 0x002C,

			/* Intermediate connection status */
			WaitingConnection      = 0x0040,
			WaitingForResource     = 0x0041,
			WaitingForNetwork      = 0x0042,

			/* Intermediate status returned to callback only */
			WaitingDisconnection   = 0x0080,
			WaitingConnectionAbort = 0x0081
		}

		/// <summary>
		/// Passed by reference to ConnMgrEstablishConnectionSync, so the sequential field order is
		/// the native structure layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private class ConnMgrConnectionInfo
		{
			public ConnMgrConnectionInfo()
			{
				// The native side reads cbSize to learn the structure size, so every constructor
				// chains to this one.
				cbSize = Marshal.SizeOf(typeof(ConnMgrConnectionInfo));
			}

			public ConnMgrConnectionInfo(System.Guid destination, ConnMgrPriority priority, ConnMgrProxy proxy) : this()
			{
				guidDestNet = destination;
				dwParams = ConnMgrParam.GuidDestNet;
				dwPriority = priority;
				dwFlags = proxy;
			}

			/// <summary>
			/// Chained constructors default to the HTTP proxy flag and user-interactive priority.
			/// </summary>
			public ConnMgrConnectionInfo(System.Guid destination, ConnMgrPriority priority) : this(destination, priority, ConnMgrProxy.Http)
			{
			}

			public ConnMgrConnectionInfo(System.Guid destination) : this(destination, ConnMgrPriority.UserInteractive)
			{
			}

			private int cbSize;
			public ConnMgrParam  dwParams;
			public ConnMgrProxy  dwFlags;
			public ConnMgrPriority  dwPriority;

			public int  bExclusive;
			public int  bDisabled;

			/// <summary>
			/// Field initialisers run before constructor bodies, so the destination set by the
			/// three-argument constructor replaces this empty default.
			/// </summary>
			public System.Guid guidDestNet = Guid.Empty;
			public System.IntPtr hWnd = System.IntPtr.Zero;
			public uint uMsg;
			public int  lParam;
			public uint  ulMaxCost;
			public uint ulMinRcvBw;
			public uint ulMaxConnLatency;
		}
		
		/// <summary>
		/// The four native handles of one request; CloseConnectionHandles closes whichever are
		/// non-zero and zeroes them, so a second close does nothing.
		/// </summary>
		private struct ConnectionData
		{
			public IntPtr hRequest;
			public IntPtr hConnect;
			public IntPtr hOpen;
			public IntPtr hConnection;
		}

		/// <summary>
		/// Arguments and outcome of one DownloadURL call; Reset clears every field so a previous
		/// call's Result or Exception cannot carry into the next.
		/// </summary>
		private class URLRequestParams
		{
			public URLRequestParams()
			{
				Reset();
			}
			
			public void Reset()
			{
				URL = "";
				Exception = null;
				SaveStream = null;
				SavePath = null;
				PostXMLData = null;
				Result = "";
			}

			public string URL;
			public MemoryStream SaveStream;
			public string SavePath;
			public string PostXMLData;
			public string Result;
			public Exception Exception;
		}



		#endregion

		#region PInvoke Calls

		[DllImport("CellCore.dll", SetLastError=false) ]
		private static extern int ConnMgrMapURL( string url, ref System.Guid networkGuid, int passZero);

		[DllImport("CellCore.dll", SetLastError=false) ]
		private static extern int ConnMgrEstablishConnection(ConnMgrConnectionInfo connectionInfo, ref IntPtr connectionHandle);

		/// <summary>
		/// Blocks until connected, failed or the timeout passes, and reports the final status
		/// through its last argument.
		/// </summary>
		[DllImport("CellCore.dll", SetLastError=false) ]
		private static extern int ConnMgrEstablishConnectionSync(ConnMgrConnectionInfo connectionInfo, ref IntPtr connectionHandle, uint dwTimeout, ref ConnMgrStatus dwStatus);

		[DllImport("CellCore.dll", SetLastError=false) ]
		private static extern int ConnMgrReleaseConnection(IntPtr connectionHandle, bool cache);

		[DllImport("CellCore.dll", SetLastError=false) ]
		private static extern int ConnMgrConnectionStatus(IntPtr connectionHandle, ref ConnMgrStatus status);

		[DllImport("CellCore.dll", SetLastError=false) ]
		private static extern int ConnMgrSetConnectionPriority(IntPtr connectionHandle, int priority);

		[DllImport("coredll.dll", SetLastError=false)]
		private static extern int CloseHandle(IntPtr hObject);

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, EntryPoint = "InternetOpen")]
        private static extern IntPtr InternetOpen(string lpszAgent, uint dwAccessType, string lpszProxy, string lpszProxyBypass, uint dwFlags);


        [DllImport("wininet.dll", CharSet=CharSet.Unicode, SetLastError = true)]
        private static extern bool InternetSetOption(
                         IntPtr hInternet,
                         int dwOption,
                          IntPtr  lpBuffer,
                         int lpdwBufferLength);

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, EntryPoint = "InternetConnect")]
        private static extern IntPtr InternetConnect(
            IntPtr hInternet, 
            string  lpszServerName, 
            ushort nServerPort, 
            IntPtr lpszUserName,
            IntPtr lpszPassword,
            uint dwService, 
            uint dwFlags, 
            uint dwContext);
        
		[DllImport("wininet.dll", SetLastError=false)]
		private static extern bool InternetCloseHandle( IntPtr hInternet );

		[DllImport("wininet.dll", SetLastError=false)]
		private static extern IntPtr HttpOpenRequest(
							 IntPtr hConnect,
                             string lpszVerb,
                             string lpszObjectName, 
                             string lpszVersion, 
                             string lpszReferrer, 
                             string[] lplpszAcceptTypes, 
                             uint dwFlags, 
                             uint dwContext);

		[DllImport("wininet.dll", SetLastError=false)]
		private static extern bool HttpAddRequestHeaders(
							 IntPtr hRequest,
                             string lpszHeaders,
                             uint dwHeadersLength, 
                             uint dwModifiers);

		[DllImport("wininet.dll", SetLastError=false)]
		private static extern bool HttpSendRequest(
							 IntPtr hRequest,
                             string lpszHeaders,
                             uint dwHeadersLength, 
                             byte[] lpOptional, 
                             uint dwOptionalLength);
		
		/// <summary>
		/// Succeeds with zero bytes read at end of data; the download loop stops on that.
		/// </summary>
		[DllImport("wininet.dll", SetLastError=false)]
		private static extern bool InternetReadFile(
				             IntPtr hFile,
                             byte[] lpBuffer,
                             uint dwNumberOfBytesToRead, 
                             ref uint lpdwNumberOfBytesRead);

		[DllImport("wininet.dll", SetLastError=false)]
		private static extern bool HttpQueryInfo(
				             IntPtr hRequest,
                             uint dwInfoLevel,
                             byte[] lpBuffer, 
                             ref uint lpdwBufferLength,
                             ref uint lpdwIndex);

		[DllImport("wininet.dll", SetLastError=false)]
		private static extern IntPtr HttpEndRequest( IntPtr hRequest, IntPtr lpBuffersOut, uint dwFlags, uint dwContext);



		#endregion
		
		#region Variables

		/// <summary>
		/// Reported through DownloadStateChanged; Sending is entered only for POST requests, and
		/// Finished is set on every exit, including errors.
		/// </summary>
		public enum DownloadState 
		{
			Initialized,
			Connecting,
			Sending,
			Downloading,
			Finished
		}
		
		/// <summary>
		/// Used only by Abort, so that calls from the timer callback, the worker's finally block
		/// and outside callers close the handles once.
		/// </summary>
		private object activeRequestSync = new Object();
		private ConnectionData activeRequest = new ConnectionData();
		/// <summary>
		/// Set by Abort and checked by CheckIfAborted between steps. It stays true after every run
		/// because the finally block calls Abort, and Reset clears it when the next run starts.
		/// </summary>
		private bool isAborted = false;
		/// <summary>
		/// Set only by RequestTimeout; makes an abort surface as a timeout WebException instead of
		/// a cancellation.
		/// </summary>
		private bool hasTimedOut = false;
		/// <summary>
		/// True while a redirect is followed, so the nested run does not follow another; every
		/// run's finally block clears it.
		/// </summary>
		private bool ignoreRedirect = false;
		private string activeURL = "";
		private int totalContentLength = 0;
		private int downloadedContentLength = 0;
		private bool isInteractiveModeEnabled = true;
		private DownloadState downloadState = DownloadState.Initialized;
		/// <summary>
		/// Environment.TickCount values in milliseconds; -1 means not set yet, which makes
		/// AverageDownloadSpeed return 0.
		/// </summary>
		private int downloadStartTick = -1;
		private int downloadEndTick = -1;
		/// <summary>
		/// Validators from the last response. Callers may set them to make the next request
		/// conditional, and the worker replaces them with each new response's values, even empty
		/// ones.
		/// </summary>
		private string httpLastModifiedDate = "";
		private string httpETag = "";
		private byte[] httpGetBuffer = new byte[INTERNETREAD_BLOCK];
		
		/// <summary>
		/// Filled by the proxy query in InitConnection; the capacity of 256 is passed as each
		/// buffer's size.
		/// </summary>
		StringBuilder connectionProxyName     = new StringBuilder(256);
		StringBuilder connectionProxyUsername = new StringBuilder(256);
		StringBuilder connectionProxyPassword = new StringBuilder(256);

		private EventHandler DownloadStateChanged_Event;
		private EventHandler DownloadByteCountChanged_Event;
		#endregion

		#region Constructor

		/// <summary>
		/// Both timers start disarmed with an Infinite due time, and only RestartRequestTimeout and
		/// RestartAbortTimeout arm them. The state object is this instance, which AbortTimeout
		/// casts back.
		/// </summary>
		private MC_DownloadManager()
		{
			timerRequestTimeout = new Timer( new TimerCallback(RequestTimeout), this, Timeout.Infinite, Timeout.Infinite );
			abortRequestTimeout = new Timer( new TimerCallback(AbortTimeout), this, Timeout.Infinite, Timeout.Infinite );
			downloadThreadFinishedEvent = new ManualResetEvent(false);

			Reset();
		}




		/// <summary>
		/// Called on the worker thread, so handlers run off the caller's thread while DownloadURL
		/// blocks.
		/// </summary>
		private void SetState(DownloadState state)
		{
			downloadState = state;
			if (DownloadStateChanged_Event != null)
				DownloadStateChanged_Event(this, null);
		}

		#endregion
		
		#region Properties

		public DownloadState State { get { return downloadState; } }

		public string HttpLastModifiedDate { get { return httpLastModifiedDate; } set { httpLastModifiedDate = value; } }
		public string HttpETag { get { return httpETag; } set { httpETag = value; } }

		/// <summary>
		/// Bytes per second since downloadStartTick, measured to downloadEndTick once finished or
		/// to now while running. Example: 16384 bytes over 2000 ms gives 1000.0 * 16384 / 2000 =
		/// 8192.
		/// </summary>
		public int AverageDownloadSpeed
		{
			get 
			{ 
				if (downloadStartTick < 0)
					return 0;

				int duration = 0;
				if (downloadEndTick < 0)
				{
					duration = Environment.TickCount - downloadStartTick; 
				}
				else
				{
					duration = downloadEndTick - downloadStartTick;
				}

				double speed = 1000.0 * downloadedContentLength / duration;

				return (int)speed;
			}
		}

		public int DownloadStartTick
		{
			get { return downloadStartTick; }
		}

		/// <summary>
		/// Running byte count of the body, increased after each read.
		/// </summary>
		public int DownloadedContentLenght
		{
			get { return downloadedContentLength; }
		}

		/// <summary>
		/// Value of the Content-Length header, or 0 when the response has none.
		/// </summary>
		public int TotalContentLenght
		{
			get { return totalContentLength; }
		}
		#endregion		
		
		#region Events
		
		public event EventHandler DownloadStateChanged
		{
			add { DownloadStateChanged_Event += value; }
			remove { DownloadStateChanged_Event -= value; }
		}
		
		public event EventHandler DownloadByteCountChanged
		{
			add { DownloadByteCountChanged_Event += value; }
			remove { DownloadByteCountChanged_Event -= value; }
		}

		#endregion
		
		#region Public methods

		/// <summary>
		/// Created on first access; the constructor also assigns the static timers and event, so
		/// only this one instance should exist.
		/// </summary>
		public static MC_DownloadManager Instance
		{
			get
			{
				if (instance == null)
					instance = new MC_DownloadManager();
				return instance;
			}
		}

		
		/// <summary>
		/// GET that saves the body to savePath; the returned string is empty because text is
		/// collected only when no stream is used.
		/// </summary>
		public string DownloadURL(string url, string savePath)
		{
			return DownloadURL(url, savePath, null);
		}

		/// <summary>
		/// A non-null postXMLData turns the request into a POST.
		/// </summary>
		public string DownloadURL(string url, string savePath, string postXMLData)
		{
			return DownloadURL(url, null, savePath, postXMLData);
		}

		/// <summary>
		/// Writes the body into saveStream, which stays open and owned by the caller, and returns
		/// an empty string.
		/// </summary>
		public string DownloadURLToMemory(string url, MemoryStream saveStream, string postXMLData)
		{
			return DownloadURL(url, saveStream, null, postXMLData);
		}

		#endregion
		
		#region Downloader thread handlers

		/// <summary>
		/// Thread entry point, also called directly by the worker to run a redirected request on
		/// the same thread.
		/// </summary>
		private static void DownloaderThread()
		{
			Instance.DownloaderThreadProc();
		}

		/// <summary>
		/// Runs one request end to end on the worker thread. Errors are stored in
		/// requestParams.Exception rather than propagated, and the finally block always releases
		/// handles and sets the finished event.
		/// </summary>
		private void DownloaderThreadProc()
		{
			// Reset clears the abort flag left true by the previous run's cleanup, and any
			// leftover handles are closed before new ones are opened.
			this.Reset();
			CloseConnectionHandles();

			string hostName = "";
			string extraInfo = "";
			int port = 0;

			string[] acceptTypes = new string[2];
			uint err = 0;
			uint bytesRead = 0;
			
			string verb = HTTP_GET_VERB;
			byte[] postData = null;
			uint postDataLen = 0;

			bool cacheRequest = false;
			MemoryStream httpResult = new MemoryStream();
			
			// Any non-null body, even an empty one, makes this a POST.
			if (requestParams.PostXMLData != null)
				verb = HTTP_POST_VERB;


			Stream saveStreamLocal = null;
			try
			{
				// activeURL keeps the URL as given, while requestParams.URL is converted before
				// being split into host, port and path.
				activeURL = requestParams.URL;
				requestParams.URL = DataTools.ConvertHTMLCharsToText(requestParams.URL);

				if (!DataTools.GetArgs(requestParams.URL, out hostName, out port, out extraInfo))
					throw new DownloadException(DownloadException.ExceptionType.NotFound, requestParams.URL);
				
				MC_Counter mc = new MC_Counter("");
				SetState(DownloadState.Connecting);
				
				
				// 1 step: CONNECTING
				mc.CheckPoint("1");
				CheckIfAborted();
				// Arming the timer before each blocking step limits every step to 45 seconds on
				// its own, not the whole download.
				RestartRequestTimeout();

				InitConnection(requestParams.URL, hostName, port);

				// 2 step: PREPARE REQUEST HEADERS
				acceptTypes[0] = "*/*";
				// WinINet expects the accept-types array to end with a null entry.
				acceptTypes[1] = null;

				CheckIfAborted();
				RestartRequestTimeout();
				activeRequest.hRequest = HttpOpenRequest(activeRequest.hConnect, verb, 
														 extraInfo, "HTTP/1.1", 
														 null, acceptTypes, INTERNET_FLAG_KEEP_CONNECTION |
														 INTERNET_FLAG_DONT_CACHE |
														 INTERNET_FLAG_NO_COOKIES |
														 INTERNET_FLAG_NO_AUTH |
														 (requestParams.URL.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase) ? INTERNET_FLAG_SECURE : 0), 0);
				CheckIfAborted();
				RestartRequestTimeout();
				if (activeRequest.hRequest == IntPtr.Zero)
					throw new WebException("Couldn't open request to server", WebExceptionStatus.ConnectFailure);


				
				if (requestParams.PostXMLData != null)
				{
					// Content-Length counts UTF-8 bytes, not characters: a body with one two-byte
					// character and three ASCII characters is sent as 5 bytes.
					postData = Encoding.UTF8.GetBytes(requestParams.PostXMLData);
					postDataLen = (uint)postData.Length;

					string header = "Content-type: application/xml\r\n";
					string lengthHeader = String.Format("Content-Length: {0}", postDataLen);

					AddRequestHeader(activeRequest.hRequest, header, HTTP_ADDREQ_FLAG_ADD);
					AddRequestHeader(activeRequest.hRequest, lengthHeader, HTTP_ADDREQ_FLAG_ADD);
					SetState(DownloadState.Sending);
				}

				// These conditional headers let the server answer 304 when the stored validators
				// still match.
				if (this.HttpLastModifiedDate != null && this.HttpLastModifiedDate.Length > 0)
				{
					string header = "If-Modified-Since: " + this.HttpLastModifiedDate;
					AddRequestHeader(activeRequest.hRequest, header, HTTP_ADDREQ_FLAG_ADD);
				}

				if (this.HttpETag != null && this.HttpETag.Length > 0)
				{
					string header = "If-None-Match: " + this.HttpETag;
					AddRequestHeader(activeRequest.hRequest, header, HTTP_ADDREQ_FLAG_ADD);
				}

				// 3 step: SENDING REQUEST
				

				if (isAborted)
					throw new CancelDownloadException();
				
				// For a GET the speed clock starts before sending. For a POST it starts after the
				// upload, and the request timer is stopped so the timer cannot cut off a slow
				// upload.
				if (postData == null)
					downloadStartTick = Environment.TickCount;
				if (postData != null)
					StopRequestTimeout();

				// Proxy credentials are set on the request handle with their character count as
				// length, and the unmanaged copy is freed right after the call.
				if (connectionProxyUsername.Length > 0)
				{
					IntPtr wzUsername = MarshalEx.StringToHGlobalUni(connectionProxyUsername.ToString());
					InternetSetOption(activeRequest.hRequest, INTERNET_OPTION_PROXY_USERNAME, wzUsername, connectionProxyUsername.Length);
					MarshalEx.FreeHGlobal(wzUsername);
				}

				if (connectionProxyPassword.Length > 0)
				{
					IntPtr wzPassword = MarshalEx.StringToHGlobalUni(connectionProxyPassword.ToString());
					InternetSetOption(activeRequest.hRequest, INTERNET_OPTION_PROXY_PASSWORD, wzPassword, connectionProxyPassword.Length);
					MarshalEx.FreeHGlobal(wzPassword);
				}


				
				// Blocks until the request is sent and response headers arrive. If Abort closed
				// the handle meanwhile, this returns false and CheckIfAborted throws before the
				// error code is read.
				if (!HttpSendRequest(activeRequest.hRequest, null, 0, postData, postDataLen))
				{
					CheckIfAborted();
					
					err = WinApi.GetLastError();
					if (err == ERROR_INTERNET_TIMEOUT)
						throw new DownloadException(DownloadException.ExceptionType.NoConnection, requestParams.URL, "HTTP send request timeout");
					if (err == ERROR_INTERNET_NAME_NOT_RESOLVED)
						throw new WebException("Couldn't resolve host name", WebExceptionStatus.NameResolutionFailure);
					if (err == ERROR_INTERNET_OPERATION_CANCELLED)
						throw new CancelDownloadException();

					string msg = String.Format("Unkown error when sending HTTP request: {0}", err);
					throw new WebException(msg, WebExceptionStatus.ConnectFailure);
				}
				
				mc.CheckPoint("2");
				mc.Stop();
				
				// 4 step: DOWNLOADING
				CheckIfAborted();
				RestartRequestTimeout();
				// Limits how much send time counts toward speed: a POST starts its clock 150 ms
				// back, and a GET whose send took over 250 ms is clamped to 250 ms back. Example:
				// a 1200 ms GET send leaves downloadStartTick at now minus 250.
				if (downloadStartTick < 0)
				{
					downloadStartTick = Environment.TickCount-150;
				} 
				else if (postData == null && (System.Environment.TickCount - downloadStartTick) > 250)
				{
					downloadStartTick = System.Environment.TickCount-250;
				}

				// The status is compared as text; 200 and 406 both go on to read the body.
				string status = GetHTTPQueryInfoValue(activeRequest.hRequest, HTTP_QUERY_STATUS_CODE);
				if (!status.Equals("200") && !status.Equals("406"))
				{
					if (status.CompareTo("301") == 0 || 
						status.CompareTo("302") == 0 ||
						status.CompareTo("307") == 0 )
					{
						// Only the first redirect is followed; a redirect status seen while
						// ignoreRedirect is already true falls through, and its body is read like
						// a success.
						if (!ignoreRedirect)
						{
							ignoreRedirect = true;
							string location = this.GetHTTPQueryInfoValue(activeRequest.hRequest, HTTP_QUERY_LOCATION);
							
							if (!location.StartsWith("http", StringComparison.CurrentCultureIgnoreCase))
							{
								if (requestParams.URL.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase))
									location = "https://" + hostName + ":" + port + "/" + location.TrimStart('/');
								else
									location = "http://" + hostName + ":" + port + "/" + location.TrimStart('/');
							}
							// The nested run does its own Reset, download and cleanup and sets
							// requestParams.Result. Returning here skips this run's Result
							// assignment, so the nested result is kept, while this run's finally
							// block still runs.
							CloseConnectionHandles();
							requestParams.URL = location;
							DownloaderThread();
							return;
						}
						
					}
					else if (status.CompareTo("304") == 0)
					{
						// Not modified: reported as CancelDownloadException with true, the same as
						// the validator match below.
						throw new CancelDownloadException(true);
					}
					else if (status.CompareTo("404") == 0)
					{
						throw new DownloadException(DownloadException.ExceptionType.NotFound, requestParams.URL, "404 Not Found");
					}
					else
					{
						string msg = String.Format("Unsupported http status code {0}", status);
						throw new DownloadException(DownloadException.ExceptionType.NotFound, requestParams.URL, msg);
					}
				}
					

				
				string httpLastModified = GetHTTPQueryInfoValue(activeRequest.hRequest, HTTP_QUERY_LAST_MODIFIED);
				string httpEtag = GetHTTPQueryInfoValue(activeRequest.hRequest, HTTP_QUERY_ETAG);
				
				// When both validators equal the stored ones, the body is not read; cacheRequest
				// then makes the finally block skip HttpEndRequest.
				if (httpEtag.Length != 0 || httpLastModified.Length != 0)
				{
					if (string.Compare(httpEtag, HttpETag) == 0 && 
						string.Compare(httpLastModified, HttpLastModifiedDate) == 0)
					{
						cacheRequest = true;
						throw new CancelDownloadException(true);
					}
				}
				HttpETag = httpEtag;
				HttpLastModifiedDate = httpLastModified;
				
				string httpContentLength = GetHTTPQueryInfoValue(activeRequest.hRequest, HTTP_QUERY_CONTENT_LENGTH);
				if (httpContentLength.Length > 0)
				{
					// Convert.ToInt32 throws on a non-numeric header, and that exception is stored
					// as the request's result.
					totalContentLength = Convert.ToInt32(httpContentLength);
				}

				// A file path takes precedence over a caller stream, and FileMode.Create replaces
				// an existing file. With neither, saveStreamLocal stays null and the body is
				// collected in httpResult and decoded once it is whole.
				if (requestParams.SavePath != null && requestParams.SavePath.Length != 0)
				{
					saveStreamLocal = new FileStream(requestParams.SavePath, FileMode.Create);
				}
				else
				{
					saveStreamLocal = requestParams.SaveStream;
				}
				
				
				SetState(DownloadState.Downloading);
				
				// Reading speed for GPRS is 700bytes/sec, while for 3G is 7000bytes/sec
				
				// 2560 Bytes - 700 bytes/sec  = 3 sec read time
				// 8192 Bytes - 7000 bytes/sec = 1 sec read time
				do
				{
					// Cleared before each read so a failed call cannot leave a stale count.
					bytesRead = 0;
					CheckIfAborted();
					RestartRequestTimeout();
					if (!InternetReadFile(activeRequest.hRequest, httpGetBuffer, (uint)httpGetBuffer.Length, ref bytesRead))
					{
						CheckIfAborted(); 
						
						err = WinApi.GetLastError();
						string msg = String.Format("InternetReadFile failed. Last error: {0}", err);
						throw new WebException(msg, WebExceptionStatus.ReceiveFailure);
					}
					
					downloadedContentLength += (int)bytesRead;

					// Progress is reported after every read once the total reaches 8192 bytes;
					// smaller bodies get only the final event after the loop.
					if (downloadedContentLength >= httpGetBuffer.Length)
					{
						if (DownloadByteCountChanged_Event != null)
							DownloadByteCountChanged_Event(this, null);
					}

					if (saveStreamLocal != null)
					{
						saveStreamLocal.Write(httpGetBuffer, 0, (int)bytesRead);
					}
					else
					{
						httpResult.Write(httpGetBuffer, 0, (int)bytesRead);
					}
				}while (bytesRead != 0);

				if (DownloadByteCountChanged_Event != null)
					DownloadByteCountChanged_Event(this, null);
				requestParams.Result = Encoding.UTF8.GetString(httpResult.ToArray(), 0, (int)httpResult.Length);
			}
			catch (ThreadAbortException)
			{
				downloadEndTick = Environment.TickCount;
				ignoreRedirect = false;
				
				if (saveStreamLocal != null && saveStreamLocal != requestParams.SaveStream)
				{
					saveStreamLocal.Close();
				}
			}
			catch (Exception ex)
			{
				// Any other failure, including timeout and cancel exceptions from CheckIfAborted,
				// reaches the caller through requestParams.
				requestParams.Exception = ex;
			}
			finally
			{
				// Runs on every exit, including the redirect return and a thread abort.
				downloadEndTick = Environment.TickCount;
				bool followsRedirect = ignoreRedirect;
				ignoreRedirect = false;
				
				SetState(DownloadState.Finished);

				if (!cacheRequest)
					HttpEndRequest(activeRequest.hRequest, IntPtr.Zero, 0, 0);
				
				// Abort serves as cleanup here: it closes all handles and arms the abort timer,
				// which StopAbortTimeout disarms at once. If an earlier Abort already ran, the
				// call returns early.
				StopRequestTimeout();
				Abort();
				StopAbortTimeout();
				
				
				
				if (saveStreamLocal != null && saveStreamLocal != requestParams.SaveStream)
				{
					saveStreamLocal.Close();
				}
				// Releases the caller waiting in DownloadURL; the handle cleanup above has already
				// happened. A run that follows a redirect leaves it to the run that got the redirect.
				if (!followsRedirect)
					downloadThreadFinishedEvent.Set();
			}
		}


		/// <summary>
		/// Blocking core of the public overloads. After the worker signals, a ThreadAbortException
		/// caused by an abort is replaced by a timeout WebException or a CancelDownloadException,
		/// depending on hasTimedOut. The isAborted test is paired with the exception type because
		/// the flag is also true after every normal run.
		/// </summary>
		private string DownloadURL(string url, MemoryStream saveStream, string savePath, string postXMLData)
		{
			

			try
			{
				requestParams.Reset();
				requestParams.URL = url;
				requestParams.SaveStream = saveStream;
				requestParams.SavePath = savePath;
				requestParams.PostXMLData = postXMLData;
				
				// Reset before starting the thread so a signal left by the previous call cannot
				// end this wait early.
				downloadThreadFinishedEvent.Reset();
				downloadThread = new Thread( new ThreadStart(DownloaderThread) );
				// The worker inherits the caller's thread priority.
				downloadThread.Priority = Thread.CurrentThread.Priority;
				downloadThread.Start();
				downloadThreadFinishedEvent.WaitOne();
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception ex)
			{
				MC_Logger.logException("Unhandled exception in DownloadURL", ex.ToString());
			}
			finally
			{
				downloadThread = null;
			}
			
			if (requestParams.Exception != null && 
				requestParams.Exception.GetType() == typeof(ThreadAbortException) &&
				isAborted)
			{
				if (hasTimedOut)
				{
					requestParams.Exception = new WebException("Connection timed out", WebExceptionStatus.ConnectFailure);
				}
				else
				{
					requestParams.Exception = new CancelDownloadException();				
				}
			}
			
			// Stored exceptions are rethrown on the caller's thread, so worker failures look like
			// ordinary exceptions to callers.
			if (requestParams.Exception != null)
			{
				throw requestParams.Exception;
			}
			
			return requestParams.Result.ToString();
		}

		/// <summary>
		/// Called between blocking steps; turns the abort flag into the exception the caller will
		/// receive.
		/// </summary>
		private void CheckIfAborted()
		{
			if (isAborted)
			{
				if (hasTimedOut)
				{
					throw new WebException("Connection timed out", WebExceptionStatus.ConnectFailure);
				}
				else
				{
					throw new CancelDownloadException();
				}
			}
		}

		/// <summary>
		/// Callable from any thread to cancel. Closing the handles makes blocking WinINet calls in
		/// the worker fail, and the abort timer gives the worker 5 seconds before AbortTimeout
		/// aborts its thread. A second call returns at once, and exceptions are swallowed.
		/// </summary>
		public void Abort()
		{
			try
			{
				lock(activeRequestSync)
				{
					if (isAborted)
						return;
					
					isAborted = true;
					
					CloseConnectionHandles();
					
					RestartAbortTimeout();
				}
			}
			catch (Exception)
			{
				return;
			}
		}

		/// <summary>
		/// Closes the request handle first, then the session and connect handles, then releases the
		/// connection manager connection with caching allowed. Each handle is zeroed so later calls
		/// skip it.
		/// </summary>
		private void CloseConnectionHandles()
		{
			if( activeRequest.hRequest != IntPtr.Zero)
			{
				InternetCloseHandle(activeRequest.hRequest);
				activeRequest.hRequest = IntPtr.Zero;
			}

			if( activeRequest.hOpen != IntPtr.Zero)
			{
				InternetCloseHandle(activeRequest.hOpen);
				activeRequest.hOpen = IntPtr.Zero;
			}
			
			if( activeRequest.hConnect != IntPtr.Zero)
			{
				InternetCloseHandle(activeRequest.hConnect);
				activeRequest.hConnect = IntPtr.Zero;
			}

			if( activeRequest.hConnection != IntPtr.Zero)
			{
				ConnMgrReleaseConnection(activeRequest.hConnection, true);
				activeRequest.hConnection = IntPtr.Zero;
			}

		}
		
		/// <summary>
		/// Clears per-run counters and flags; the validators and ignoreRedirect are left untouched,
		/// so conditional requests and redirect tracking survive.
		/// </summary>
		private void Reset()
		{
			isAborted = false;
			hasTimedOut = false;
			totalContentLength = 0;
			downloadedContentLength = 0;
			downloadStartTick = -1;
			downloadEndTick = -1;
			activeURL = "";
		}

		/// <summary>
		/// Two-call query: the first call with a null buffer reports the size needed in bytes, and
		/// the second fills a buffer of that size, decoded as UTF-16. A missing header leaves the
		/// size at 0 and yields an empty string.
		/// </summary>
		private string GetHTTPQueryInfoValue(IntPtr hInternet, uint dwInfoLevel)
		{
			uint lenReceived = 0;
			uint dwIndex = 0;

			HttpQueryInfo(hInternet, dwInfoLevel, null, ref lenReceived, ref dwIndex);

			byte[] status = new byte[lenReceived];
			HttpQueryInfo(hInternet, dwInfoLevel, status, ref lenReceived, ref dwIndex);

			return Encoding.Unicode.GetString(status, 0, (int)lenReceived);
		}
		
		/// <summary>
		/// Builds the data path in order: the connection manager connection, then the proxy it
		/// reports, then the WinINet session and the host connection.
		/// </summary>
		private void InitConnection(string url, string hostName, int port)
		{
			ConnMgrConnectionInfo cinfo = new ConnMgrConnectionInfo(IID_DestNetInternet, isInteractiveModeEnabled ? ConnMgrPriority.UserInteractive : ConnMgrPriority.UserIdle);
			ConnMgrStatus connectionStatus = ConnMgrStatus.Unknown;
			
			
			string proxyName = null;
			// Fails over to the second destination only when the call does not return S_OK and the
			// status is not Connected; the same cinfo is reused with only its destination changed.
			if (ConnMgrEstablishConnectionSync(cinfo, ref activeRequest.hConnection, _syncConnectTimeout, ref connectionStatus) != S_OK && connectionStatus != ConnMgrStatus.Connected)
			{
				cinfo.guidDestNet = IID_DestNetCorp;
				
				if (ConnMgrEstablishConnectionSync(cinfo, ref activeRequest.hConnection, _syncConnectTimeout, ref connectionStatus) != S_OK && connectionStatus != ConnMgrStatus.Connected)
				{
					throw new DownloadException(DownloadException.ExceptionType.NoDataConnection, url, "Connection Manager couldn't establish connection: " + connectionStatus.ToString());
				}
			}
			
			
			// Fills the three proxy buffers for this connection; an empty name means no proxy, and
			// the username and password are applied later on each request.
			WinApi.DratarelGetConnectionProxyString(activeRequest.hConnection, connectionProxyName, connectionProxyName.Capacity,
							 connectionProxyUsername, connectionProxyUsername.Capacity,
							 connectionProxyPassword, connectionProxyPassword.Capacity);

			
			proxyName = connectionProxyName.ToString();
			uint accessType = 0;
			// With a proxy name, WinINet uses that proxy; otherwise it uses the preconfigured
			// settings and gets null as the proxy.
			if (proxyName.Length != 0)
			{
				accessType = INTERNET_OPEN_TYPE_PROXY;
				MC_Logger.logit("InitConnection: Using proxy: " + proxyName);
			}
			else
			{
				accessType = INTERNET_OPEN_TYPE_PRECONFIG;
				proxyName = null;
			}
				
			activeRequest.hOpen = InternetOpen(httpUserAgent, accessType, proxyName, null, 0);
			if (activeRequest.hOpen == IntPtr.Zero)
				throw new DownloadException(DownloadException.ExceptionType.NoDataConnection, url, "Connection Manager couldn open internet connection");
			
			// The port parsed from the URL is narrowed to ushort for the call.
			activeRequest.hConnect = InternetConnect(activeRequest.hOpen, hostName, (ushort)port, IntPtr.Zero, IntPtr.Zero, INTERNET_SERVICE_HTTP, 0, 0);
			
			uint err = WinApi.GetLastError();
			if (activeRequest.hConnect == IntPtr.Zero)
				throw new WebException("Connection connect to host", WebExceptionStatus.ConnectFailure);
		}

		/// <summary>
		/// The length is passed in characters; a failure becomes a ProtocolError WebException,
		/// which ends the request.
		/// </summary>
		private void AddRequestHeader(IntPtr hRequest, string headerText, uint modifiers)
		{
			if (!HttpAddRequestHeaders(hRequest, headerText, (uint)headerText.Length, modifiers))
				throw new WebException("Error adding content header: " + headerText, WebExceptionStatus.ProtocolError);
		}
		#endregion


		#region Timeout for whole connection

		/// <summary>
		/// Re-arms the one-shot timer; since each step calls this, RequestTimeout fires only when a
		/// single step exceeds the limit.
		/// </summary>
		private void RestartRequestTimeout()
		{
			StopRequestTimeout();
			timerRequestTimeout.Change(_syncConnectTimeout, Timeout.Infinite);
		}

		private void StopRequestTimeout()
		{
			timerRequestTimeout.Change(Timeout.Infinite, Timeout.Infinite);
		}
		
		/// <summary>
		/// Runs on a timer thread and sets the timeout flag before aborting, so CheckIfAborted and
		/// DownloadURL report a timeout instead of a cancel.
		/// </summary>
		private static void RequestTimeout( object stateInfo )
		{
			MC_Logger.logit("Download Manager timeout");
			Instance.hasTimedOut = true;
			Instance.Abort();
		}
		#endregion
		#region Timeout for Abort operation

		/// <summary>
		/// Stops the request timer so it cannot fire again during the grace period, then arms the
		/// 5-second abort timer.
		/// </summary>
		private void RestartAbortTimeout()
		{
			StopRequestTimeout();
			abortRequestTimeout.Change(_abortRequestTimeout, Timeout.Infinite);
		}
		
		private void StopAbortTimeout()
		{
			abortRequestTimeout.Change(Timeout.Infinite, Timeout.Infinite);
		}
		
		/// <summary>
		/// Used when the worker has not finished within the grace period: it stores the timeout or
		/// cancel exception, releases the waiting caller, then aborts the worker. The thread
		/// reference is copied first because DownloadURL nulls downloadThread once released.
		/// </summary>
		private static void AbortTimeout( object stateInfo )
		{
			MC_Logger.logit("Abort Request timeout");

			try
			{
				MC_DownloadManager dm = (MC_DownloadManager)stateInfo;
				
				Thread thread = downloadThread;
	
				if (dm.isAborted)
				{
					if (dm.hasTimedOut)
					{
						requestParams.Exception = new WebException("Connection timed out", WebExceptionStatus.ConnectFailure);
					}
					else
					{
						requestParams.Exception = new CancelDownloadException();				
					}
				}
				
				downloadThreadFinishedEvent.Set();
				
				if (thread != null)
				{
					thread.Abort();
				}
			}
			catch (Exception ex)
			{
				MC_Logger.logException(ex.ToString(), "Failed to abort download thread");
			}

		}
		#endregion

		/// <summary>
		/// Changes the priority used by the next InitConnection and, when a connection is open,
		/// applies it to that connection at once.
		/// </summary>
		internal void SetUserInteractiveMode(bool enable)
		{
			if (this.isInteractiveModeEnabled != enable)
			{
				this.isInteractiveModeEnabled = enable;
				if (activeRequest.hConnection != IntPtr.Zero)
				{
					ConnMgrSetConnectionPriority(activeRequest.hConnection, isInteractiveModeEnabled ? (int)ConnMgrPriority.UserInteractive : (int)ConnMgrPriority.UserIdle);
				}
			}
		}
	}
}
