namespace Agilent.B1500.Library
{
	using System;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.ComponentModel;
	using System.Security.Permissions;

	using Microsoft.Win32.SafeHandles;

	/// <summary>
	/// Provides a <see cref="FileStream" /> that uses FileOptions.WriteThrough.
	/// </summary>
	public class WriteThroughFileStream : FileStream
	{
		#region Constructors.

		/// <summary>
		/// Initializes a new instance of the WriteThroughFileStream class for the specified file path,
		/// creation mode, read/write permission.
		/// </summary>
		/// <param name="path">Value for the path property.</param>
		/// <param name="mode">Value for the creation mode.</param>
		/// <exception cref="System.ArgumentException"></exception>
		/// <exception cref="System.ArgumentNullException"></exception>
		/// <exception cref="System.IO.FileNotFoundException"></exception>
		/// <exception cref="System.IO.IOException"></exception>
		/// <exception cref="System.Security.SecurityException"></exception>
		/// <exception cref="System.UnauthorizedAccessException"></exception>
		public WriteThroughFileStream(string path, FileMode mode)
			: this(path, mode, FileAccess.ReadWrite)
		{}

		/// <summary>
		/// Initializes a new instance of the WriteThroughFileStream class for the specified file path,
		/// creation mode, read/write permission and share mode.
		/// </summary>
		/// <param name="path">Value for the path property.</param>
		/// <param name="mode">Value for the creation mode.</param>
		/// <param name="access">Value for the read/write permission.</param>
		/// <exception cref="System.ArgumentException"></exception>
		/// <exception cref="System.ArgumentNullException"></exception>
		/// <exception cref="System.IO.FileNotFoundException"></exception>
		/// <exception cref="System.IO.IOException"></exception>
		/// <exception cref="System.Security.SecurityException"></exception>
		/// <exception cref="System.UnauthorizedAccessException"></exception>
		public WriteThroughFileStream(string path, FileMode mode, FileAccess access)
			: this(path, mode, access, FileShare.Read)
		{}

		/// <summary>
		/// Initializes a new instance of the WriteThroughFileStream class for the specified file path,
		/// creation mode, read/write permission, share mode, buffer size.
		/// </summary>
		/// <param name="path">Value for the path property.</param>
		/// <param name="mode">Value for the creation mode.</param>
		/// <param name="access">Value for the read/write permission.</param>
		/// <param name="share">Value for the share mode.</param>
		/// <remarks>
		/// <para>
		/// The buffer size defaults to 8192.
		/// </para>
		/// </remarks>
		/// <exception cref="System.ArgumentException"></exception>
		/// <exception cref="System.ArgumentNullException"></exception>
		/// <exception cref="System.IO.FileNotFoundException"></exception>
		/// <exception cref="System.IO.IOException"></exception>
		/// <exception cref="System.Security.SecurityException"></exception>
		/// <exception cref="System.UnauthorizedAccessException"></exception>
		public WriteThroughFileStream(string path, FileMode mode, FileAccess access, FileShare share)
			: this(path, mode, access, share, 8192)
		{}

		/// <summary>
		/// Initializes a new instance of the WriteThroughFileStream class for the specified file
		/// creation mode, read/write permission, share mode and buffer size.
		/// </summary>
		/// <param name="path">Value for the path property.</param>
		/// <param name="mode">Value for the creation mode.</param>
		/// <param name="access">Value for the read/write permission.</param>
		/// <param name="share">Value for the share mode.</param>
		/// <param name="bufferSize">Value for the buffer size.</param>
		/// <exception cref="System.ArgumentException"></exception>
		/// <exception cref="System.ArgumentNullException"></exception>
		/// <exception cref="System.IO.FileNotFoundException"></exception>
		/// <exception cref="System.IO.IOException"></exception>
		/// <exception cref="System.Security.SecurityException"></exception>
		/// <exception cref="System.UnauthorizedAccessException"></exception>
		public WriteThroughFileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize)
			: this(path, mode, access, share, bufferSize, false)
		{}

		/// <summary>
		/// Initializes a new instance of the WriteThroughFileStream class for the specified file path,
		/// creation mode, read/write permission, share mode, and buffer size.
		/// </summary>
		/// <param name="path">Value for the path property.</param>
		/// <param name="mode">Value for the creation mode.</param>
		/// <param name="access">Value for the read/write permission.</param>
		/// <param name="share">Value for the share mode.</param>
		/// <param name="bufferSize">Value for the buffer size.</param>
		/// <param name="useAsync">Value for the async mode.</param>
		/// <exception cref="System.ArgumentException"></exception>
		/// <exception cref="System.ArgumentNullException"></exception>
		/// <exception cref="System.IO.FileNotFoundException"></exception>
		/// <exception cref="System.IO.IOException"></exception>
		/// <exception cref="System.Security.SecurityException"></exception>
		/// <exception cref="System.UnauthorizedAccessException"></exception>
		public WriteThroughFileStream(string path, FileMode mode,
			FileAccess access, FileShare share,
			int bufferSize, bool useAsync)
			: base(new SafeFileHandle(createFile(path, mode, access, share, useAsync), true),
				access, bufferSize, useAsync) {
			// CreateFile opens Append the same way as OpenOrCreate, and the base stream gets only
			// a handle, so appending depends on this seek to the end.
			if (mode == FileMode.Append)
				Seek(0, SeekOrigin.End);
		}

		#endregion

		#region Methods.

		/// <summary>
		/// Sets the length of the file stream to the specified value, then flushes
		/// the file buffer to disk.
		/// </summary>
		/// <param name="value">The new length of the file stream.</param>
		/// <remarks>
		/// <para>
		/// If a successful flush is not performed, an exception is <i>not</i> thrown.
		/// </para>
		/// </remarks>
		public override void SetLength(long value) {
			base.SetLength(value);

			// The stream has already shrunk or grown the file when this flush runs, and its return
			// value is discarded.
			FlushFileBuffers(SafeFileHandle.DangerousGetHandle());
		}

		/// <summary>
		/// Releases the unmanaged resources used by the System.IO.FileStream and
		/// optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing">
		/// <see langword="true" /> to release both managed and unmanaged resources; <see langword="false" /> to
		/// release only unmanaged resources.
		/// </param>
		protected override void Dispose(bool disposing) {
			// Only an IOException leads to the direct CloseHandle; any other exception leaves this
			// method without it.
			try
			{
				base.Dispose(disposing);
			}
			catch (IOException)
			{
				//IOException is thrown if the flush fails (e.g., because the disk is full)
				// but we still should close the handle.
				CloseHandle(SafeFileHandle.DangerousGetHandle());
			}
		}

		#endregion

		#region P/Invoke definitions for File.

		// CreateFile
		private const uint GENERIC_READ = 0x80000000;
		private const uint GENERIC_WRITE = 0x40000000;
		private const uint GENERIC_EXECUTE = 0x20000000;
		private const uint GENERIC_ALL	= 0x10000000;

		private const uint FILE_SHARE_READ = 0x00000001;
		private const uint FILE_SHARE_WRITE = 0x00000002;
		private const uint FILE_SHARE_DELETE = 0x00000004;

		private const uint CREATE_NEW = 1;
		private const uint CREATE_ALWAYS = 2;
		private const uint OPEN_EXISTING = 3;
		private const uint OPEN_ALWAYS = 4;
		private const uint TRUNCATE_EXISTING = 5;

		private const uint FILE_FLAG_WRITE_THROUGH = 0x80000000;
		private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
		private const uint FILE_FLAG_NO_BUFFERING = 0x20000000;
		private const uint FILE_FLAG_RANDOM_ACCESS = 0x10000000;
		private const uint FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;
		private const uint FILE_FLAG_DELETE_ON_CLOSE = 0x04000000;
		private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
		private const uint FILE_FLAG_POSIX_SEMANTICS = 0x01000000;
		private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
		private const uint FILE_FLAG_OPEN_NO_RECALL = 0x00100000;
		private const uint FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000;

		/// <summary>
		/// new IntPtr(-1) sign-extends, so the comparison matches the invalid handle value in both
		/// 32-bit and 64-bit processes.
		/// </summary>
		private const int INVALID_HANDLE_VALUE = -1;

		/// <summary>
		/// P/Invoke CreateFile
		/// </summary>
		[DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern IntPtr CreateFile(
			string lpFileName,
			uint dwDesiredAccess,
			uint dwShareMode,
			uint lpSecurityAttributes,
			uint dwCreationDisposition,
			uint dwFlagsAndAttributes,
			IntPtr hTemplateFile
			);

		/// <summary>
		/// P/Invoke CloseHandle
		/// </summary>
		[DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern bool CloseHandle(
			IntPtr hObject // handle to object
			);

		/// <summary>
		/// P/Invoke FlushFileBuffers
		/// </summary>
		[DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern bool FlushFileBuffers(
			IntPtr hObject // handle to object
			);

		#endregion

		#region P/Invoke support methods.

		/// <summary>
		/// Builds the native CreateFile arguments from the .NET enums. A null path returns
		/// IntPtr.Zero without calling CreateFile.
		/// </summary>
		private static IntPtr createFile(string path, FileMode mode,
			FileAccess access, FileShare share,
			bool useAsync)
		{
			IntPtr result = IntPtr.Zero;

			if (path != null)
			{
				string lpFileName = path;
				uint dwDesiredAccess = 0;
				uint dwShareMode = 0;
				// Zero means no security attributes, so the handle is not inheritable.
				uint lpSecurityAttributes = 0;
				uint dwCreationDisposition = 0;
				uint dwFlagsAndAttributes = 0;
				IntPtr hTemplateFile = IntPtr.Zero;

				// Access values not listed here leave the desired access at 0.
				switch (access)
				{
					case FileAccess.Read:
						dwDesiredAccess = GENERIC_READ;
						break;
					case FileAccess.ReadWrite:
						dwDesiredAccess = GENERIC_READ | GENERIC_WRITE;
						break;
					case FileAccess.Write:
						dwDesiredAccess = GENERIC_WRITE;
						break;
				}
				// Only Read, Write and ReadWrite are mapped; None and any combination that
				// includes Delete or Inheritable leave the share mode at 0, which shares nothing.
				switch (share)
				{
					case FileShare.Read:
						dwShareMode = FILE_SHARE_READ;
						break;
					case FileShare.ReadWrite:
						dwShareMode = FILE_SHARE_READ | FILE_SHARE_WRITE;
						break;
					case FileShare.Write:
						dwShareMode = FILE_SHARE_WRITE;
						break;
				}
				// Append and OpenOrCreate both become OPEN_ALWAYS; the constructor's seek is what
				// tells them apart.
				switch (mode)
				{
					case FileMode.Append:
						dwCreationDisposition = OPEN_ALWAYS;
						break;
					case FileMode.Create:
						dwCreationDisposition = CREATE_ALWAYS;
						break;
					case FileMode.CreateNew:
						dwCreationDisposition = CREATE_NEW;
						break;
					case FileMode.Open:
						dwCreationDisposition = OPEN_EXISTING;
						break;
					case FileMode.OpenOrCreate:
						dwCreationDisposition = OPEN_ALWAYS;
						break;
					case FileMode.Truncate:
						dwCreationDisposition = TRUNCATE_EXISTING;
						break;
				}
				// Every handle gets write-through and the random-access hint, whatever the caller
				// asks for.
				dwFlagsAndAttributes = FILE_FLAG_WRITE_THROUGH | FILE_FLAG_RANDOM_ACCESS;
				if (useAsync)
				{
					// The overlapped flag has to agree with the useAsync value the constructor
					// also passes to the base FileStream.
					dwFlagsAndAttributes |= FILE_FLAG_OVERLAPPED;
				}

				result = CreateFile(lpFileName, dwDesiredAccess, dwShareMode,
					lpSecurityAttributes, dwCreationDisposition,
					dwFlagsAndAttributes, hTemplateFile);

				// Both zero and the invalid handle value count as failure. The last Win32 error is
				// read straight after the call and becomes the inner exception, and the message is
				// left empty.
				if ((result == IntPtr.Zero) || (result == new IntPtr(INVALID_HANDLE_VALUE)))
				{
					throw new IOException(
						string.Empty,
						new Win32Exception(Marshal.GetLastWin32Error()));
				}
			}
			return result;
		}

		#endregion
	}
}
