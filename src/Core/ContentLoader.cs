/*
 * Reads game assets and per-user local files into memory. Asset reads resolve a resource name to a
 * disk path through GameContext.AssetBundleManager, copy the whole file into a MemoryStream from
 * Allocator.MemoryStreamAllocator, and rewind it to position 0. ReadStreamCSR falls back to a
 * second, compressed resource: it decompresses that resource and then passes it through
 * CustomWaveCoder.Decode. Local reads and writes resolve a slash-separated name under
 * LocalContentDirectory and refuse any resolved path outside that directory before handing off to
 * AtomicFile. EnsureExists only checks the disk and throws if an asset's files are absent.
 */
using System;
using System.IO;
using Plukit.Base;

namespace Dornenor.Core {
    public sealed class ContentLoader {
        public ContentLoader(string rootDirectory, string localContentDirectory) {
            RootDirectory = rootDirectory;
            LocalContentDirectory = localContentDirectory;
        }

        public string RootDirectory {
            get;
            private set;
        }

        public string LocalContentDirectory {
            get;
            private set;
        }

        /// <summary>
        /// Forward slashes become the platform separator before combining, so "saves/slot1.dat"
        /// under a LocalContentDirectory of "/home/u/local" yields "/home/u/local/saves/slot1.dat".
        /// The combined path goes through PathFacade.GetFullPath before IsWithinLocalContent
        /// compares it against the root.
        /// </summary>
        public string GetFullLocalPath(string path) {
            return PathFacade.GetFullPath(PathFacade.Combine(LocalContentDirectory, path.Replace('/', PathFacade.DirectorySeparatorChar)));
        }

        /// <summary>
        /// The using block closes only the file. The returned pooled stream is sized to the file
        /// length, rewound to 0 and handed to the caller.
        /// </summary>
        public MemoryStream ReadStream(string resource) {
            var path = GameContext.AssetBundleManager.DiskFilePath(resource);
            using (var inputStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1, options: FileOptions.SequentialScan)) {
                var outputStream = Allocator.MemoryStreamAllocator.Allocate((int)inputStream.Length);
                inputStream.CopyToMemoryStream(outputStream);
                outputStream.Seek(0, SeekOrigin.Begin);
                return outputStream;
            }
        }
        
        /// <summary>
        /// Prefers the plain resource when the bundle manager lists it, reading it exactly as
        /// ReadStream does. Otherwise it reads compressedResource, whose layout is an int
        /// decompressed size followed by the compressed payload.
        /// </summary>
        public MemoryStream ReadStreamCSR(string resource, string compressedResource) {
            if(GameContext.AssetBundleManager.ContainsResource(resource)) {
                var path = GameContext.AssetBundleManager.DiskFilePath(resource);
                using (var inputStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1, options: FileOptions.SequentialScan)) {
                    var outputStream = Allocator.MemoryStreamAllocator.Allocate((int)inputStream.Length);
                    inputStream.CopyToMemoryStream(outputStream);
                    outputStream.Seek(0, SeekOrigin.Begin);
                    return outputStream;
                }
            }

            if (!GameContext.AssetBundleManager.ContainsResource(compressedResource)) {
                var full_path = GameContext.AssetBundleManager.DiskFilePath(resource);
            }

            var path_csr = GameContext.AssetBundleManager.DiskFilePath(compressedResource);

            using (var inputStream = new FileStream(path_csr, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1, options: FileOptions.SequentialScan)) {
                try {
                    // The whole container is buffered first so that the header and payload are
                    // read from memory.
                    var compressedStream = Allocator.MemoryStreamAllocator.Allocate((int)inputStream.Length);
                    inputStream.CopyToMemoryStream(compressedStream);
                    compressedStream.Seek(0, SeekOrigin.Begin);
                    
                    if (compressedStream.Length == 0) {
                        throw new Exception("File is empty.");
                    }

                    // ReadInt advances past the size header, so Decompress below starts at the
                    // payload.
                    var reportedDecompressedSize = compressedStream.ReadInt();

                    if (reportedDecompressedSize == 0) {
                        throw new Exception("Uncompressed data is reported to be empty.");
                    }

                    // The output stream is pre-sized from the header so decompression writes into
                    // one pooled buffer.
                    var decompressedStream = Allocator.MemoryStreamAllocator.Allocate(reportedDecompressedSize);
                    Compression.Decompress(compressedStream, decompressedStream);

                    decompressedStream.Seek(0, SeekOrigin.Begin);

                    // A header of 4096 whose payload inflates to 4000 bytes fails here rather than
                    // being decoded.
                    if (decompressedStream.Length != reportedDecompressedSize) {
                        throw new Exception("Decompressed size (" + decompressedStream.Length + ") doesn't match container size (" + reportedDecompressedSize +")");
                    }
                    
                    // The compressed buffer returns to the pool once consumed. The decoded result
                    // gets its own pooled stream sized to the decompressed length, and the
                    // intermediate stream is released after decoding.
                    Allocator.MemoryStreamAllocator.Release(ref compressedStream);

                    var finalStream = Allocator.MemoryStreamAllocator.Allocate((int)decompressedStream.Length);
                    CustomWaveCoder.Decode(decompressedStream, finalStream);
                    
                    Allocator.MemoryStreamAllocator.Release(ref decompressedStream);

                    return finalStream;
                } catch (Exception e) {
                    // Every failure inside the block is rewrapped with the container path, keeping
                    // the original exception as InnerException.
                    throw new Exception("Failed to load .csr file '" + path_csr + "'. " + e.Message, e);
                }
            }
        }

        /// <summary>
        /// With required false, a missing file gives null without reaching AtomicFile. A resolved
        /// path outside LocalContentDirectory throws whatever required is.
        /// </summary>
        public Stream ReadLocalStream(string resource, bool required = true) {
            var filename = GetFullLocalPath(resource);
            if (!IsWithinLocalContent(filename)) {
                throw new Exception("resource must be within local content root.");
            }
            if (!required && !PathFacade.FileExists(filename)) {
                return null;
            }
            return AtomicFile.ReadStream(filename, required);
        }

        public void WriteLocalStream(string resource, MemoryStream stream) {
            var filename = GetFullLocalPath(resource);
            if (!IsWithinLocalContent(filename)) {
                throw new Exception("resource must be within local content root.");
            }
            AtomicFile.WriteStream(filename, stream);
        }

        /// <summary>
        /// The separator is appended before the prefix test so that a root of "/data/local" does
        /// not accept "/data/localother/x".
        /// </summary>
        private bool IsWithinLocalContent(string filename) {
            var root = LocalContentDirectory;
            var separator = PathFacade.DirectorySeparatorChar.ToString();
            if (!root.EndsWith(separator)) {
                root += separator;
            }
            return filename.StartsWith(root);
        }

        
        /// <summary>
        /// Throws if a listed plain resource has no file on disk. It then looks at the name
        /// resource + ".csr" and throws unless the .csr disk path with ".csr" removed, or the .csr
        /// path itself, exists.
        /// </summary>
        public void EnsureExists(string resource) {
            if (GameContext.AssetBundleManager.ContainsResource(resource)) {
                var path = GameContext.AssetBundleManager.DiskFilePath(resource);
                if (!PathFacade.FileExists(path)) {
                    throw new Exception("Resource not found: " + resource);
                }
            }

            var csr = resource + ".csr";
            if (!GameContext.AssetBundleManager.ContainsResource(csr)) {
                var full_path = GameContext.AssetBundleManager.DiskFilePath(resource);
            }

            // Replace strips every ".csr" occurrence from the disk path, e.g. "music/a.ogg.csr"
            // becomes "music/a.ogg".
            var path_csr_uncompressed = GameContext.AssetBundleManager.DiskFilePath(csr).Replace(".csr", "");

            if (!PathFacade.FileExists(path_csr_uncompressed)) {
                var path_csr = GameContext.AssetBundleManager.DiskFilePath(csr);
                if (!PathFacade.FileExists(path_csr)) {
                    throw new Exception("Resource not found: " + resource);
                }
            }
        }
    }
}
