using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using WebLauncher.DataContractModels;
using WebLauncher.HashCalc;
using WebLauncher.Models;
using WebLauncher.Updating;

namespace WebLauncher.UtillsClasses
{
    /// <summary>
    /// A mirror or manifest path that names a folder on this machine or the network rather than an
    /// http address: a file:// address, a UNC path or a rooted path.
    /// </summary>
    public static class UpdateSource
    {
        public static bool IsLocal(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
            if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) return true;
            return path.StartsWith(@"\\", StringComparison.Ordinal) || Path.IsPathRooted(path);
        }

        public static string ToLocalPath(string path)
        {
            return path.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(path).LocalPath : path;
        }
    }

    /// <summary>Reads the feed and the manifests from the mirrors, stepping to the next mirror when one fails.</summary>
    public static class DownloadUtills
    {
        public const string FeedFile = "UpdateConfig.xml";
        public const string ManifestFile = "UpdateInfo.xml";

        /// <summary>The feed at the root of the mirrors.</summary>
        public static UpdateConfig GetUpdateConfig(CdnRouter router)
        {
            return Read<UpdateConfig>(router, FeedFile);
        }

        /// <summary>The manifest of a base folder, which may be relative to the mirrors or absolute.</summary>
        public static UpdateInfoModel GetUpdateInfo(CdnRouter router, string baseUrl)
        {
            return Read<UpdateInfoModel>(router, Path.Combine(baseUrl ?? string.Empty, ManifestFile));
        }

        /// <summary>An open stream over a local file or the body of an http(s) GET.</summary>
        public static Stream Open(string url)
        {
            if (UpdateSource.IsLocal(url))
                return new FileStream(UpdateSource.ToLocalPath(url), FileMode.Open, FileAccess.Read, FileShare.Read);
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 30000;
            var response = request.GetResponse();
            return new ResponseStream(response);
        }

        private static T Read<T>(CdnRouter router, string path)
        {
            while (true)
            {
                CdnMirror mirror = router == null ? null : router.Current;
                string url = router == null ? path : router.Resolve(mirror, path);
                try
                {
                    using (Stream body = Open(url))
                        return (T)new XmlSerializer(typeof(T)).Deserialize(body);
                }
                catch (Exception error)
                {
                    // A relative path may be tried on the next mirror; a host that answered that
                    // the file is not there is not a failed connection.
                    if (router == null || CdnRouter.IsAbsolute(path) || Missing(error)
                        || !router.TryAdvance(mirror, "read " + path + ": " + error.Message)) throw;
                }
            }
        }

        private static bool Missing(Exception error)
        {
            var response = error is WebException ? ((WebException)error).Response as HttpWebResponse : null;
            return response != null && (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Gone);
        }

        /// <summary>Closes the response with its body.</summary>
        private sealed class ResponseStream : Stream
        {
            private readonly WebResponse _response;
            private readonly Stream _body;

            public ResponseStream(WebResponse response)
            {
                _response = response;
                _body = response.GetResponseStream();
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override int Read(byte[] buffer, int offset, int count) { return _body.Read(buffer, offset, count); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

            protected override void Dispose(bool disposing)
            {
                if (disposing) { _body.Dispose(); _response.Dispose(); }
                base.Dispose(disposing);
            }
        }
    }

    /// <summary>What a manifest lists, and whether a file on disk matches it.</summary>
    public static class UpdateUtills
    {
        /// <summary>
        /// Every file of a manifest folder and its subfolders, with Path set to the folder path
        /// starting at <paramref name="path"/>.
        /// </summary>
        public static IEnumerable<FileModel> GetAllFileInfos(FolderModel folder, UpdateTypes type, string path)
        {
            if (folder == null) yield break;
            foreach (FileModel file in folder.Files ?? new List<FileModel>())
            {
                file.Path = path ?? string.Empty;
                yield return file;
            }
            foreach (FolderModel sub in folder.Folders ?? new List<FolderModel>())
                foreach (FileModel file in GetAllFileInfos(sub, type, Path.Combine(path ?? string.Empty, sub.Name ?? string.Empty)))
                    yield return file;
        }

        /// <summary>
        /// Null when the file on disk matches the manifest; otherwise why not. A quick check compares
        /// the size, a full check (or <paramref name="strict"/>) the CRC-32 as well.
        /// </summary>
        public static string StaleReason(string rootPath, FileModel file, UpdateTypes type, bool strict)
        {
            string path = Path.Combine(rootPath ?? string.Empty, file.SavePath ?? string.Empty, file.Name);
            var info = new FileInfo(path);
            if (!info.Exists) return "missing";
            if (info.Length != file.Size) return "size " + info.Length + " instead of " + file.Size;
            if (type != UpdateTypes.Full && !strict) return null;
            string hash = new Crc32().Get(path);
            return string.Equals(hash, file.Hash, StringComparison.OrdinalIgnoreCase) ? null : "hash " + hash + " instead of " + file.Hash;
        }

        public static bool CheckFile(string rootPath, FileModel file, UpdateTypes type, bool strict)
        {
            return StaleReason(rootPath, file, type, strict) == null;
        }

        /// <summary>Deals the items out into at most <paramref name="parts"/> groups of nearly equal size.</summary>
        public static IEnumerable<IEnumerable<T>> Split<T>(this IEnumerable<T> items, int parts)
        {
            T[] all = items.ToArray();
            int count = Math.Max(1, Math.Min(parts, all.Length));
            return Enumerable.Range(0, count).Select(part => all.Where((item, index) => index % count == part).ToArray()).Where(group => group.Length > 0);
        }
    }
}
