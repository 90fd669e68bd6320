/*
 * Holds the content root folder, read once from content_root.txt in the working directory, and the
 * text of version.txt inside that folder. The static constructor loads both, SetContentRoot
 * replaces them and logs the result, and Save writes the current root back to the file.
 */
using System.Text;
using Plukit.Base;

namespace Dornenor {
    public sealed class Properties {
        /// <summary>
        /// Resolved against the current working directory at the time of each read or write.
        /// </summary>
        private static readonly string Path;
        private static string _contentRoot;
        private static string _contentRootVersion;

        static Properties() {
            Path = "." + PathFacade.DirectorySeparatorChar + "content_root.txt";
            _contentRootVersion = null;
            Initialize();
        }

        public static string ContentRoot {
            get { return _contentRoot; }
        }

        public static string ContentRootVersion {
            get { return _contentRootVersion; }
        }

        public static void SetContentRoot(string contentRoot) {
            InnerSetContentRoot(contentRoot);

            System.Console.WriteLine("ContentRoot: " + ContentRoot);
            System.Console.WriteLine("ContentVersion: " + _contentRootVersion);
        }

        private static void InnerSetContentRoot(string contentRoot) {
            // Normalises the root to a full path that ends with a separator, so Combine places
            // version.txt inside the folder: "content" under "/game" becomes "/game/content/".
            contentRoot = PathFacade.GetFullPath(contentRoot);
            if(!contentRoot.EndsWith(@"\") && !contentRoot.EndsWith(@"/")) {
                contentRoot += "/";
            }
            contentRoot = PathFacade.GetFullPath(contentRoot);
            _contentRoot = contentRoot;
            var versionPath = PathFacade.Combine(ContentRoot, "version.txt");

            // A missing version file gives the literal text "null", not a null reference.
            _contentRootVersion = PathFacade.FileExists(versionPath) ? AtomicFile.ReadText(versionPath, true) : "null";
        }

        public static void Initialize() {
            // Once a root is set, by the static constructor or by SetContentRoot, later calls
            // never reread the file.
            if(_contentRoot != null) {
                return;
            }
            InnerSetContentRoot(AtomicFile.ReadText(Path, true));
        }

        public static void Save() {
            // Saves the current root so the static constructor loads it on the next start.
            AtomicFile.WriteText(Path, ContentRoot, (Encoding)null);
        }
    }
}
