/*
 * Holds an open stream on a file named "permission" inside a base directory for as long as the
 * object lives, so the sharing mode of that stream decides whether other openers of the same file
 * succeed. The constructor maps the class's own Mode, Access and Share values onto FileMode,
 * FileAccess and FileShare and opens the stream; Dispose closes it.
 */
using System;
using System.IO;
using B = Agilent.B1500.Library;
using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library {
    public class PermissionControl : IDisposable {
        /// <summary>
        /// Combined with the base path to form the locked file's path.
        /// </summary>
        private const string permission = "permission";

        public enum Mode {
            Create,
            Open
        }

        public enum Access {
            Read,
            ReadWrite
        }

        public enum Share {
            None,
            Read,
            ReadWrite
        }

        FileStream stream;

        bool disposed;

        /// <summary>
        /// Throws for a null or empty base path; any exception from opening the stream propagates,
        /// so no instance exists without an open stream.
        /// </summary>
        public PermissionControl(string basePath, Mode mode, Access access, Share share)  {
            Throw.ForNullOrEmpty(basePath);
            stream = createPermissionStream(basePath, mode, access, share);
            disposed = false;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs its body once, guarded by the disposed flag; Dispose() passes true, which is what
        /// closes the stream.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!this.disposed) {
                if (disposing && stream != null) {
                    stream.Close();
                    stream = null;
                }
                disposed = true;
                stream = null;
            }
        }

        /// <summary>
        /// Create requires ReadWrite: Create with Read throws ArgumentException before any file is
        /// touched. Example: Open, ReadWrite, None gives FileMode.Open, FileAccess.ReadWrite,
        /// FileShare.None, so while it is held no other open of the file succeeds.
        /// </summary>
        private FileStream createPermissionStream(string basePath, Mode mode, Access access, Share share) {
            string path = Path.Combine(basePath, permission);
            // These defaults are kept only for values outside the declared enum members.
            FileMode fileMode = FileMode.Open;
            FileAccess fileAccess = FileAccess.Read;
            FileShare fileShare = FileShare.Read;
            switch (mode) {
                case Mode.Create:
                    fileMode = FileMode.Create;
                    if (access == Access.Read) {
                        throw new ArgumentException();
                    }
                    break;
                case Mode.Open:
                    fileMode = FileMode.Open;
                    break;
            }
            switch (access) {
                case Access.Read:
                    fileAccess = FileAccess.Read;
                    break;
                case Access.ReadWrite:
                    fileAccess = FileAccess.ReadWrite;
                    break;
            }
            switch (share) {
                case Share.None:
                    fileShare = FileShare.None;
                    break;
                case Share.Read:
                    fileShare = FileShare.Read;
                    break;
                case Share.ReadWrite:
                    fileShare = FileShare.ReadWrite;
                    break;
            }
            return new FileStream(path, fileMode, fileAccess, fileShare);
        }
    }
}
