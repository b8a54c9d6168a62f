using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.IO;
 
namespace LocatorEngine
{
    /// <summary>
    /// Uri subclass that carries crawl state (depth, size, modification time, parent link) and
    /// lazily derives a www-stripped address and a local file path for mirroring.
    /// </summary>
    public class ExUri : Uri
    {
        private int _depth;
        private string _trimmedUri;
        private long _contentSize;
        private DateTime _modified;
        private string _relativeFilePathToDownload;
        private string _relativeFolderPath;        
        private static string regex;
        private string _parentLink;

        public ExUri(string uriString): base(uriString){}

        public ExUri(Uri baseUri, string relativeUri) : base(baseUri, relativeUri){}

        public ExUri(string uriString, int uriDepth) : base(uriString)
        {
            _depth = uriDepth;
        }
        public int Depth
        {
            get { return _depth; }
            set { _depth = value; }
        }
        public string TrimmedUri
        {
            get
            {
                if (string.IsNullOrEmpty(_trimmedUri))
                {
                    _trimmedUri = this.AbsoluteUri.Replace(Uri.SchemeDelimiter + "www.", Uri.SchemeDelimiter);
                }
                return _trimmedUri;
            }
        }

        public long ContentSize
        {
            get { return _contentSize; }
            set { _contentSize = value; }
        }

        public DateTime LastModified
        {
            get { return _modified; }
            set { _modified = value; }
        }

        /// <summary>
        /// Cached after first read, so later changes to the address are not reflected.
        /// </summary>
        public string RelativePathToDownload
        {
            get
            {
                if (string.IsNullOrEmpty(_relativeFilePathToDownload))
                {
                    _relativeFilePathToDownload = GetPathName();                    
                }
                return _relativeFilePathToDownload;
            }
        }

        /// <summary>
        /// Host plus the directory part of the local path, with characters invalid in file names
        /// removed, e.g. "\a.com\docs" ("/a.com/docs" on Linux) for "/docs/x.html".
        /// </summary>
        public string RelativeFolderPath
        {
            get
            {
                if (string.IsNullOrEmpty(_relativeFolderPath))
                {
                    _relativeFolderPath = RemoveSpecialCharacters(
                        string.Format("{0}{1}{2}", Path.DirectorySeparatorChar, Host, internalGetDirectoryName(LocalPath)));
                }
                return _relativeFolderPath;
            }
        }

        /// <summary>
        /// Falls back to cutting at the last backslash of the sanitized path when
        /// Path.GetDirectoryName throws; returns "\" when no backslash remains or sanitizing leaves
        /// nothing.
        /// </summary>
        private string internalGetDirectoryName(string path)
        {
            try
            {
                return Path.GetDirectoryName(path);
            }
            catch
            {
                var sane = RemoveSpecialCharacters(path); // System.IO.Path.GetDirectoryName throws on some patterns, so sanitize it first
                if (!string.IsNullOrEmpty(sane))
                {
                    var lastIndex = sane.LastIndexOf('\\');
                    if (lastIndex != -1)
                    {
                        return sane.Substring(0, lastIndex);
                    }
                    else
                    {
                        return "\\";
                    }
                }
                else
                {
                    return "\\";
                }
            }
        }

        /// <summary>
        /// A path ending in a separator maps to "default.html", or to a number from the query's MD5
        /// hash plus ".html" when a query exists, so "/a/?q=1" and "/a/?q=2" land in different
        /// files, the same in every process.
        /// </summary>
        private string GetPathName()
        {
            char separator = Path.DirectorySeparatorChar;
            string localPath = LocalPath.Replace('/', separator);

            if (localPath.EndsWith(separator.ToString()))
            {
                if (string.IsNullOrEmpty(Query))
                {
                    localPath += "default.html";
                }
                else
                {
                    localPath = localPath + BitConverter.ToInt32(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(Query)), 0) + ".html";
                }

            }
            // "%20" is turned back into a space before invalid characters are removed; other
            // percent escapes stay as they are.
            return RemoveSpecialCharacters(string.Format("{0}{1}{2}", separator, Host, localPath.Replace("%20", " ")));
        }

        /// <summary>
        /// Builds a character class from the invalid file name characters. The directory separator
        /// is dropped from the pattern so it survives sanitizing.
        /// </summary>
        static ExUri()
        {
            StringBuilder regExr = new StringBuilder("[");
            regExr.Append(Path.GetInvalidFileNameChars());
            regExr.Append("]");
            regex = regExr.ToString().Replace(Path.DirectorySeparatorChar.ToString(), string.Empty);
        }

        private static string RemoveSpecialCharacters(string str)
        {
            return Regex.Replace(str, regex, string.Empty, RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }
        public string ParentLink
        {
            get
            {
                return _parentLink;
            }
            set
            {
                _parentLink = value;
            }
        }

        public static string GetLinkFromPath(ExUri baseUri, string relativePath)
        {
            return NormalizeUri(baseUri, relativePath).TrimmedUri;
        }

        public static ExUri GetUriFromPath(ExUri baseUri, string relativePath)
        {
            return NormalizeUri(baseUri, relativePath);
        }
        /// <summary>
        /// Every path is resolved against the given address; an absolute address comes back as it
        /// is.
        /// </summary>
        public static ExUri NormalizeUri(ExUri uri, string relativePath)
        {
            string path = HttpUtility.HtmlDecode(relativePath);

            return new ExUri(uri, path);
        }
    }
    
}
