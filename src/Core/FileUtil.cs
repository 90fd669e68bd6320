using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Dornenor.Core {
    /// <summary>
    /// Helps explain file access failures caused by another process holding the file.
    /// </summary>
    public static class FileUtil {
        // HResults of ERROR_SHARING_VIOLATION and ERROR_LOCK_VIOLATION.
        private const int SharingViolation = -2147024864;
        private const int LockViolation = -2147024863;

        /// <summary>
        /// An in-use failure comes back as a new IOException naming the file and the processes
        /// that hold it, with the original as inner exception; any other exception is returned
        /// unchanged, so callers can compare references and rethrow the original.
        /// </summary>
        public static IOException AnnotateInUseIOException(string file, IOException exception) {
            if (exception == null) {
                return null;
            }
            if (exception.HResult != SharingViolation && exception.HResult != LockViolation) {
                return exception;
            }
            return new IOException("The file '" + file + "' is in use by: " + DescribeWhoIsLocking(file) + ". " + exception.Message, exception);
        }

        /// <summary>
        /// Names the processes ("name (pid)", comma separated) that have the file open, found
        /// through the open file links under /proc. Gives "unknown" where that cannot be told.
        /// </summary>
        public static string DescribeWhoIsLocking(string file) {
            try {
                if (!Directory.Exists("/proc")) {
                    return "unknown";
                }
                var target = Path.GetFullPath(file);
                var holders = new List<string>();
                foreach (var processDirectory in Directory.GetDirectories("/proc")) {
                    int pid;
                    if (!int.TryParse(Path.GetFileName(processDirectory), out pid)) {
                        continue;
                    }
                    string[] descriptors;
                    try {
                        descriptors = Directory.GetFileSystemEntries(Path.Combine(processDirectory, "fd"));
                    } catch (Exception) {
                        // Other users' processes cannot be inspected.
                        continue;
                    }
                    foreach (var descriptor in descriptors) {
                        var link = ReadLink(descriptor);
                        if (link != null && string.Equals(link, target, StringComparison.Ordinal)) {
                            holders.Add(ProcessName(processDirectory) + " (" + pid + ")");
                            break;
                        }
                    }
                }
                return holders.Count == 0 ? "unknown" : string.Join(", ", holders);
            } catch (Exception) {
                return "unknown";
            }
        }

        private static string ProcessName(string processDirectory) {
            try {
                return File.ReadAllText(Path.Combine(processDirectory, "comm")).Trim();
            } catch (Exception) {
                return "?";
            }
        }

        [DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
        private static extern int NativeReadLink(string path, byte[] buffer, int size);

        private static string ReadLink(string path) {
            try {
                var buffer = new byte[4096];
                var length = NativeReadLink(path, buffer, buffer.Length);
                if (length <= 0) {
                    return null;
                }
                return Encoding.UTF8.GetString(buffer, 0, length);
            } catch (Exception) {
                // No libc (not a Unix system): the links cannot be read.
                return null;
            }
        }
    }
}
