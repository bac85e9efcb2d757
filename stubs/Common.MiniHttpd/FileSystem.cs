// Stand-in for the file-system part of the small embedded web server (Common.MiniHttpd), written
// from NetFlixWebServer's calls alone: a folder on disk whose files can be sent to a client.
using System;
using System.IO;

namespace Common.MiniHttpd.FileSystem
{
    public interface IResource
    {
        IDirectory Parent { get; }
    }

    public interface IDirectory : IResource
    {
        /// <summary>
        /// Throws MovedException when the name is a folder, which is asked for with a trailing "/".
        /// </summary>
        IFile GetFile(string name);
    }

    public interface IFile : IResource
    {
        string ContentType { get; }
        void OnFileRequested(HttpRequest request, IDirectory directory);
    }

    public class MovedException : Exception
    {
        public MovedException(string newPath)
        {
            NewPath = newPath;
        }

        public string NewPath { get; private set; }
    }

    public class DriveDirectory : IDirectory
    {
        private readonly string path;

        public DriveDirectory(string path)
        {
            this.path = path;
        }

        public IDirectory Parent { get { return null; } }

        public IFile GetFile(string name)
        {
            string file = Path.Combine(path, name);
            if (Directory.Exists(file))
            {
                throw new MovedException(name + "/");
            }
            return new DriveFile(file, this);
        }

        private class DriveFile : IFile
        {
            private readonly string file;

            public DriveFile(string file, IDirectory parent)
            {
                this.file = file;
                Parent = parent;
            }

            public IDirectory Parent { get; private set; }

            public string ContentType
            {
                get { return Path.GetExtension(file).ToLowerInvariant() == ".wmv" ? "video/x-ms-wmv" : "application/octet-stream"; }
            }

            /// <summary>
            /// Sends the whole file; a missing file throws FileNotFoundException.
            /// </summary>
            public void OnFileRequested(HttpRequest request, IDirectory directory)
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    request.Response.ContentLength = stream.Length;
                    request.Response.BeginImmediateResponse();
                    if (request.Method != "HEAD")
                    {
                        stream.CopyTo(request.Response.ResponseContent);
                    }
                }
            }
        }
    }
}
