/*
 * Sends notification commands to a server process over the local named pipe named below, with one
 * request per public call. Each public method forwards to an InvokeCommand overload chosen by its
 * argument shape. InvokeCommand opens a fresh client connection with OpenPipe, builds a request
 * with the matching CreateBuffer overload, sends it and reads the reply with TransactNamedPipe,
 * and closes the handle. No state is kept between calls. Every request is a little-endian header
 * of three ints (1, the command code and the payload byte count), followed by the payload.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;



namespace IBN_SERVER_ASPNET
{
    // Класс связи с ASP.NET
    public class MCmWebClass
    {
        /// <summary>
        /// The \\.\ prefix addresses a pipe on the local machine; OpenPipe connects to it and waits
        /// on it.
        /// </summary>
        internal const string IBN_SERVER_PIPE_NAME = @"\\.\pipe\IBNServer41";
        internal const uint PIPE_ACCESS_OUTBOUND = 0x00000002;
        internal const uint PIPE_ACCESS_DUPLEX = 0x00000003;
        internal const uint PIPE_ACCESS_INBOUND = 0x00000001;
        internal const uint PIPE_WAIT = 0x00000000;
        internal const uint PIPE_NOWAIT = 0x00000001;
        internal const uint PIPE_READMODE_BYTE = 0x00000000;
        internal const uint PIPE_READMODE_MESSAGE = 0x00000002;
        internal const uint PIPE_TYPE_BYTE = 0x00000000;
        internal const uint PIPE_TYPE_MESSAGE = 0x00000004;
        internal const uint PIPE_CLIENT_END = 0x00000000;
        internal const uint PIPE_SERVER_END = 0x00000001;
        internal const uint PIPE_UNLIMITED_INSTANCES = 255;
        internal const uint NMPWAIT_WAIT_FOREVER = 0xffffffff;
        internal const uint NMPWAIT_NOWAIT = 0x00000001;
        internal const uint NMPWAIT_USE_DEFAULT_WAIT = 0x00000000;
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const uint GENERIC_EXECUTE = 0x20000000;
        internal const uint GENERIC_ALL = 0x10000000;
        internal const uint CREATE_NEW = 1;
        internal const uint CREATE_ALWAYS = 2;
        internal const uint OPEN_EXISTING = 3;
        internal const uint OPEN_ALWAYS = 4;
        internal const uint TRUNCATE_EXISTING = 5;
        /// <summary>
        /// CreateFile reports failure with this value, and here the handle is typed as int.
        /// </summary>
        internal const int  INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// OpenPipe treats only this error as retryable; any other CreateFile error throws at once.
        /// </summary>
        internal const ulong ERROR_PIPE_BUSY = 231;
        internal const ulong ERROR_NO_DATA = 232;
        internal const ulong ERROR_PIPE_NOT_CONNECTED = 233;
        internal const ulong ERROR_PIPE_CONNECTED = 535;
        internal const ulong ERROR_PIPE_LISTENING = 536;

        // ------ KERNEL ------
        [DllImport("kernel32.dll")]
        internal static extern uint GetLastError();
        [DllImport("kernel32.dll")]
        internal static extern int CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, uint attr,
            uint dwCreationDisposition, uint dwFlagsAndAttributes, uint hTemplateFile);
        [DllImport("kernel32.dll")]
        internal static extern bool WaitNamedPipe(string name, int timeout);
        [DllImport("kernel32.dll")]
        internal static extern bool CloseHandle(int hObject);
        /// <summary>
        /// Writes the request and reads the reply in one synchronous call, since the overlapped
        /// argument is 0. Win32 requires the client handle to be in message-read mode for this.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern bool TransactNamedPipe(
            int hNamedPipe,        // handle to named pipe 
            byte[] lpInBuffer,     // data to write to named pipe 
            uint nInBufferSize,    // number of bytes to write 
            byte[] lpOutBuffer,    // buffer to receive data 
            uint nOutBufferSize,   // size of read buffer
            ref uint lpBytesRead,   // number of bytes read 
            uint lpOverlapped     // overlapped 
            );
        [DllImport("kernel32.dll")]
        internal static extern bool WriteFile(
            int hFile, // handle to file
            byte[] lpBuffer, // data to write
            uint nNumberOfBytesToWrite,  // number of bytes to write
            ref uint lpNumberOfBytesWritten,   // number of bytes written
            uint lpOverlapped             // overlapped buffer
            );
        /// <summary>
        /// Passing zero pointers for the last two arguments leaves the collection count and timeout
        /// unchanged, so only the read mode is set.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool SetNamedPipeHandleState(
            int hNamedPipe,   // pipe handle 
            ref int mode,  // new pipe mode 
            IntPtr cc,    // maximum bytes to collect on client 
            IntPtr cd    // maximum time to wait for network response 
            );

        /// <summary>
        /// The numeric value is written as the second int of every request, so these numbers must
        /// stay in step with whatever reads the pipe.
        /// </summary>
        internal enum IbnCommand
        {
            UpdateWebStub	= 1,
            UpdateUser		= 2,
            UpdateGroup		= 3,
            SendAlertToGroup= 4,
            SendAlertToUser	= 5,
            SendMessage		= 6,
            LogOff			= 7,
            UpdateUserWebStub = 8
        }

        #region OpenPipe
        /// <summary>
        /// Returns an open client handle in message-read mode or throws, so callers never receive
        /// INVALID_HANDLE_VALUE.
        /// </summary>
        private static int OpenPipe()
        {
            int hNamedPipe = INVALID_HANDLE_VALUE;
            do
            {
                // OPEN_EXISTING connects to an instance the server already created, with share
                // mode 0.
                hNamedPipe = CreateFile(IBN_SERVER_PIPE_NAME,
                            (GENERIC_READ | GENERIC_WRITE),
                            0, // NOT SHARED
                            0, // no security attrs.
                            OPEN_EXISTING,
                            0, // default attributes
                            0); // no template file

                // Return if the pipe handle is valid.
                if (INVALID_HANDLE_VALUE != hNamedPipe)
                {
                    // Message-read mode is what TransactNamedPipe needs; without it every
                    // transaction would fail.
                    int mode = (int)PIPE_READMODE_MESSAGE;
                    SetNamedPipeHandleState(hNamedPipe, ref mode, (IntPtr)0, (IntPtr)0);
                    return hNamedPipe;
                }
                else
                {
                    // Exit if an error other than ERROR_PIPE_BUSY occurs.
                    if (GetLastError() != ERROR_PIPE_BUSY)
                    {
                        throw new Exception( String.Format( "Couldn't open named pipe. Get last error: {0}", GetLastError() ));
                    }
                }
            }
            while(WaitNamedPipe(IBN_SERVER_PIPE_NAME, 30000 ));
            throw new Exception( String.Format( "Couldn't open named pipe. After busy error. Get last error: {0}", GetLastError() ));
        }

        #endregion

        #region CreateBuffer
        /// <summary>
        /// Builds a 16-byte request: 1, the command, the length 4, then Value cast to a 4-byte int.
        /// </summary>
        private static byte[] CreateBuffer(IbnCommand Command, long Value)
        {
            System.IO.MemoryStream outputStream = new System.IO.MemoryStream();
            // The encoding given to the writer only affects string and char writes, and none are
            // made here.
            System.IO.BinaryWriter writer = new System.IO.BinaryWriter(outputStream, System.Text.Encoding.Unicode);
            writer.Write((int)1);
            writer.Write((int)Command);
            writer.Write( (int)4 );
            writer.Write( (int)Value );
            writer.Flush();
            return outputStream.ToArray();
        }


        /// <summary>
        /// Payload is Value as a 4-byte int followed by Param1 as NUL-terminated UTF-16LE. A null
        /// Param1 throws at the Length access before anything is sent.
        /// </summary>
        private static byte[] CreateBuffer(IbnCommand Command, long Value, string Param1)
        {
            System.IO.MemoryStream outputStream = new System.IO.MemoryStream();
            System.IO.BinaryWriter writer = new System.IO.BinaryWriter(outputStream, System.Text.Encoding.Unicode);
			writer.Write((int)1);
            writer.Write( (int)Command );
            // Example: for Param1 "Hi" this is 4 + 3*2 = 10 (4 for Value, 4 for the two chars, 2
            // for the terminator), so the buffer is 22 bytes. An empty string gives 6.
            writer.Write( 4 + (Param1.Length + 1)*2 );
            writer.Write( (int)Value );

            // Encoding.Unicode gives 2 bytes per UTF-16 code unit, which matches the Length-based
            // count above.
            byte[] data = System.Text.Encoding.Unicode.GetBytes(Param1);
            writer.Write(data);
            // These two zero bytes are the UTF-16 NUL terminator that the +1 in the length field
            // accounts for.
            writer.Write( (byte)0 );
            writer.Write( (byte)0 );

            writer.Flush();
            return outputStream.ToArray();
        }

        /// <summary>
        /// Same layout as the single-value overload, with Value2 as a second 4-byte int before the
        /// string.
        /// </summary>
        private static byte[] CreateBuffer(IbnCommand Command, long Value, long Value2, string Param1)
        {
            System.IO.MemoryStream outputStream = new System.IO.MemoryStream();
            System.IO.BinaryWriter writer = new System.IO.BinaryWriter(outputStream, System.Text.Encoding.Unicode);
			writer.Write((int)1);
            writer.Write( (int)Command );
            // Example: for "Hi" this is 8 + 3*2 = 14, and the whole buffer is 26 bytes.
            writer.Write( 8 + (Param1.Length + 1)*2 );
            writer.Write( (int)Value );
            writer.Write( (int)Value2 );

            byte[] data = System.Text.Encoding.Unicode.GetBytes(Param1);
            writer.Write(data);
            writer.Write( (byte)0 );
            writer.Write( (byte)0 );

            writer.Flush();
            return outputStream.ToArray();
        }

        #endregion

        /// <summary>
        /// OpenPipe runs before the try block, so if it throws there is no handle to close.
        /// </summary>
        private static void InvokeCommand(IbnCommand Command, long Value )
        {
            int hPipe = OpenPipe();
            try
            {
                byte[] buffer = CreateBuffer(Command, Value);                
                // The reply bytes are never examined; only the success of the transaction matters.
                // A reply longer than 10 bytes makes TransactNamedPipe return false
                // (ERROR_MORE_DATA), which ends in the exception below.
                byte[] read_buffer = new byte[10];
                uint dwRead = 0;
                bool result = TransactNamedPipe(hPipe, buffer, (uint)buffer.Length, read_buffer, (uint)read_buffer.Length, ref dwRead, 0);

                if (!result)
				{
                        throw new Exception( String.Format( "Pipe command error 1. Command = '{0}'. Get last error: {1}.", Command, GetLastError() ) );
				}
            }
            finally
            {
                // Runs on success and on the exception path alike, so each call releases its
                // connection.
                CloseHandle( hPipe );
            }
        }

        private static void InvokeCommand(IbnCommand Command, long Value, string Param1 )
        {
            int hPipe = OpenPipe();
            try
            {
                byte[] buffer = CreateBuffer(Command, Value, Param1);                
                byte[] read_buffer = new byte[10];
                uint dwRead = 0;
                bool result = TransactNamedPipe(hPipe, buffer, (uint)buffer.Length, read_buffer, (uint)read_buffer.Length, ref dwRead, 0);

                if (!result)
				{
					throw new Exception( String.Format( "Pipe command error 2. Command = '{0}'. Get last error: {1}.", Command, GetLastError() ) );
				}
            }
            finally
            {
                CloseHandle( hPipe );
            }
        }

        private static void InvokeCommand(IbnCommand Command, long Value, long Value2, string Param1 )
        {
            int hPipe = OpenPipe();
            try
            {
                byte[] buffer = CreateBuffer(Command, Value, Value2, Param1);                
                byte[] read_buffer = new byte[10];
                uint dwRead = 0;
                bool result = TransactNamedPipe(hPipe, buffer, (uint)buffer.Length, read_buffer, (uint)read_buffer.Length, ref dwRead, 0);

                if (!result)
				{
                        throw new Exception( String.Format( "Pipe command error 3. Command = '{0}'. Get last error: {1}.", Command, GetLastError() ) );
				}
            }
            finally
            {
                CloseHandle( hPipe );
            }
        }

        /// <summary>
        /// The public methods use no instance state; each one is a single blocking round trip that
        /// throws on any pipe failure.
        /// </summary>
        public void UpdateGroup(long GroupID)
        {
            InvokeCommand(IbnCommand.UpdateGroup, GroupID);
        }

        public void UpdateUser(long UserID)
        {
            InvokeCommand(IbnCommand.UpdateUser, UserID);
        }

		/// <summary>
		/// The argument name is GroupID here, while UpdateUserWebStub passes a user ID under the
		/// same request layout.
		/// </summary>
		public void UpdateWebStub(long GroupID)
		{
			InvokeCommand(IbnCommand.UpdateWebStub, GroupID );
		}
		
		public void SendAlertToGroup(long GroupID, string bsParam )
		{
			InvokeCommand( IbnCommand.SendAlertToGroup, GroupID, bsParam );
		}

		public void SendAlertToUser(long UserID, string bsParam )
		{
			InvokeCommand( IbnCommand.SendAlertToUser, UserID, bsParam );
		}

		/// <summary>
		/// ToID goes into the first int of the payload and FromID into the second, before the
		/// message text.
		/// </summary>
		public void SendMessage(long ToID, long FromID, string Message )
		{
			InvokeCommand( IbnCommand.SendMessage, ToID, FromID, Message );
		}

		public void LogOff(long UserID)
		{
			InvokeCommand( IbnCommand.LogOff, UserID );
		}
        
        public void UpdateUserWebStub(long UserID)
		{
			InvokeCommand( IbnCommand.UpdateUserWebStub, UserID );
		}
   }
}
