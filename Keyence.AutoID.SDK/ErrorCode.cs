namespace Keyence.AutoID.SDK {
    /// <summary>
    /// Specifies the error code list returned from this SDK.
    /// </summary>
    public enum ErrorCode {
        /// <summary>
        /// No error
        /// </summary>
        None = 0,

        /// <summary>
        /// Already open
        /// </summary>
        AlreadyOpen = 0x00000001,

        /// <summary>
        /// Already close
        /// </summary>
        Closed = 0x00000002,

        /// <summary>
        /// Open failure
        /// </summary>
        OpenFailed = 0x00000003,

        /// <summary>
        /// Parser setting failed
        /// </summary>
        HeadFailed = 0x00000004,

        /// <summary>
        /// Response waiting over time
        /// </summary>
        Timeout = 0x00000005,

        /// <summary>
        /// Send failure
        /// </summary>
        SendFailed = 0x00000006,

        /// <summary>
        /// Receive failure
        /// </summary>
        BeginReceiveFailed = 0x00000007,

        /// <summary>
        /// IpAddress argument is invalid
        /// </summary>
        IpAddressInvalidArgument = 0x00000008,

        /// <summary>
        /// IpAddress is in use
        /// </summary>
        IpAddressUsed = 0x00000009,

        /// <summary>
        /// Command port argument is invalid
        /// </summary>
        CommandPortInvalidArgument = 0x0000000A,

        /// <summary>
        /// Data port argument is invalid
        /// </summary>
        DataPortInvalidArgument = 0x0000000B,

        /// <summary>
        /// Command argument is invalid
        /// </summary>
        CommandInvalidArgument = 0x0000000C,

        /// <summary>
        /// Command timeout argument is invalid
        /// </summary>
        CommandTimeoutInvalidArgument = 0x0000000D,

        /// <summary>
        /// Socket address is in use
        /// </summary>
        SocketAddressUsed = 0x0000000E,

        /// <summary>
        /// Connection terminated
        /// </summary>
        SocketConnectionReset = 0x0000000F,

        /// <summary>
        /// Service not available, closing control connection.
        /// </summary>
        FtpServiceUnavailable = 0x000001A5,

        /// <summary>
        /// Can't open data connection.
        /// </summary>
        FtpCannotOpenDataConnection = 0x000001A9,

        /// <summary>
        /// Connection closed; transfer aborted.
        /// </summary>
        FtpDataConnectionDisconnected = 0x000001AA,

        /// <summary>
        /// Requested file action not taken. File unavailable (e.g., file busy).
        /// </summary>
        FtpFileBusy = 0x000001C2,

        /// <summary>
        /// Requested action aborted. Local error in processing.
        /// </summary>
        FtpActionAborted = 0x000001C3,

        /// <summary>
        /// Requested action not taken. Insufficient storage space in system.
        /// </summary>
        FtpDiskFull = 0x000001C4,

        /// <summary>
        /// Syntax error. Command unrecognized.
        /// </summary>
        FtpCommandUnrecognized = 0x000001F4,

        /// <summary>
        /// Syntax error in parameters or arguments.
        /// </summary>
        FtpInvalidArgument = 0x000001F5,

        /// <summary>
        /// Command not implemented.
        /// </summary>
        FtpCommandUnimplemented = 0x000001F6,

        /// <summary>
        /// Bad sequence of commands.
        /// </summary>
        FtpCommandBadSequence = 0x000001F7,

        /// <summary>
        /// Command not implemented for that parameter.
        /// </summary>
        FtpArgumentsUnimplemented = 0x000001F8,

        /// <summary>
        /// Not logged in
        /// </summary>
        FtpNotLoggedIn = 0x00000212,

        /// <summary>
        /// Requested action not taken. File unavailable (missing file, permission denied, etc.).
        /// </summary>
        FtpActionFailed = 0x00000226,

        /// <summary>
        /// Requested file action aborted. Requested file action aborted. Exceeded storage allocation.
        /// </summary>
        FtpExceededDisk = 0x00000228,

        /// <summary>
        /// Requested action not taken. File name not allowed.
        /// </summary>
        FtpFileActionFailed = 0x00000229,

        /// <summary>
        /// An attempt was made to access a socket in a way forbidden by its access permissions. 
        /// </summary>
        SocketAddressDisabled = 0x00002741,

        /// <summary>
        /// A socket operation was attempted to an unreachable network.
        /// </summary>
        SocketConnectionUnreach = 0x00002743,

        /// <summary>
        /// A connect request was made on an already connected socket.
        /// </summary>
        SocketAlreadyConnected = 0x00002744,

        /// <summary>
        /// An attempt to connect timed out without establishing a connection.
        /// </summary>
        SocketConnectionTimeout = 0x00002745,

        /// <summary>
        /// No connection could be made because the target computer actively refused it.
        /// </summary>
        SocketConnectionRefused = 0x00002746,

        /// <summary>
        /// Unexpected error
        /// </summary>
        UnexpectedError = 0x00002747,
    }
}
