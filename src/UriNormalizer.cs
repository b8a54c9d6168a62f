using System;
using System.Collections.Generic;
using System.Web;

namespace LocatorEngine
{
    public class UriNormalizer
    {        
        /// <summary>
        /// False unless a constructor with a removeWwwDomain argument sets it.
        /// </summary>
        private bool _removeWwwDomain;
        public bool TrimWwwDomain
        {
            get
            {
                return _removeWwwDomain;
            }
        }
        public bool GetUniqueLinks
        {
            get
            {
                return _getUniqueUries;
            }
        }
        /// <summary>
        /// On by default; only the two-argument constructor can switch it off.
        /// </summary>
        private bool _getUniqueUries = true;

        public UriNormalizer()
        {

        }
        public UriNormalizer(bool removeWwwDomain)
        {
            _removeWwwDomain = removeWwwDomain;            
        }
        /// <summary>
        /// Chains to the one-argument constructor, so the www flag is set before the uniqueness
        /// flag.
        /// </summary>
        public UriNormalizer(bool removeWwwDomain, bool getUniqueUries) : this(removeWwwDomain)
        {
            _getUniqueUries = getUniqueUries;
        }

        public List<string> NormalizeUries(List<string> uries)
        {
            Dictionary<string, bool> dictionary = new Dictionary<string,bool>();
            List<string> normalizedUries = new List<string>();
            string newUri;
            foreach (string uri in uries)
            {
                newUri = NormalizeUri(uri);

                if (!_getUniqueUries || !dictionary.ContainsKey(newUri))
                {
                    dictionary[newUri] = true;
                    normalizedUries.Add(newUri);
                }
            }
            return normalizedUries;
        }
        /// <summary>
        /// Splits on '%' and uppercases the two characters after each one, skipping the part before
        /// the first '%', e.g. "a%2fb%3a" becomes "a%2Fb%3A".
        /// </summary>
        private string capitalizeLetters(string input)
        {
            string[] stringparts = input.Split(new char[] { '%' });
            for (int i = 1; i < stringparts.Length; i++)
            {
                // Change the first 2 letters after the escape character
                stringparts[i] = String.Format(
                        "{0}{1}",
                        stringparts[i].Substring(0, 2).ToUpperInvariant(),
                        stringparts[i].Substring(2)
                );
            }
            // Reconstitute the string
            return string.Join("%", stringparts);
        }

        /// <summary>
        /// Surrounding whitespace is trimmed before parsing.
        /// </summary>
        private string NormalizeUri(string uri)
        {
            return NormalizeUri(new Uri(uri.Trim()));
        }

        public string NormalizeUri(Uri inputUri)
        {
            string url = inputUri.AbsoluteUri;            
            if (_removeWwwDomain)
            {
                url = url.Replace("://www.", "://");
            }

            // Lowercasing must come first; done the other way round it would lower the escape hex
            // digits again. Path and query are lowercased too, so "/A" and "/a" become the same.
            url = capitalizeLetters(url.ToLowerInvariant());
            // Drops a last segment starting with "default" or "index", e.g. "/a/index.html"
            // becomes "/a/" and "/a/index.php?id=5" "/a/?id=5". This also strips names such as
            // "indexes.php". Only the path before the query is looked at.
            int index = url.Split('?')[0].LastIndexOf("/");
            if (index != -1)
            {
                if (url.Substring(index + 1).ToLowerInvariant().StartsWith("default") ||
                    url.Substring(index + 1).ToLowerInvariant().StartsWith("index"))
                {
                    // The '?' search starts at the slash so the removed length ends at the query,
                    // or at the end of the text when there is none.
                    int queryIndex = url.IndexOf('?', index);
                    url = url.Remove(index + 1, (queryIndex == -1 ? url.Length : queryIndex) - index - 1);
                }
            }

            index = url.LastIndexOf("/");            
            if (index != -1 && url.Substring(index + 1).Contains("#"))
            {
                url = url.Substring(0, url.IndexOf("#"));
            }

            // Query parameters are sorted by the current culture, so "?b=1&a=2" and "?a=2&b=1" give
            // the same result.
            index = url.IndexOf("?");            
            if (index != -1)
            {
                string query = url.Substring(index + 1, url.Length - index - 1);
                url = url.Substring(0, index);
                // Each "name=value" is sorted as one string; duplicate parameters are kept, and an
                // empty query leaves a trailing "?".
                string[] parameters = query.Split('&');
                
                // Sort the preprocessed query string by alphabet order.

                Array.Sort(parameters);

                url = string.Format("{0}?{1}", url, string.Join("&", parameters));
            }

            return url;
        }

        /// <summary>
        /// Returns everything before the last two labels of a DNS host name with more than two
        /// labels, or "" otherwise. For "a.b.example.com", subHostname is "a.b.example", the search
        /// goes back from its last '.' at 3, and the result is "a.b".
        /// </summary>
        private string RetrieveSubDomain(Uri url)
        {
            string subDomain = "";

            // Sites hosted by IIS tend to use HostNameType.Basic.
            if (url.HostNameType == UriHostNameType.Dns && url.HostNameType != UriHostNameType.Basic)
            {
                string hostname = url.Host;
                int numParts = hostname.Split('.').Length;

                if (numParts > 2)
                {
                    string subHostname = hostname.Substring(0, hostname.LastIndexOf("."));
                    int secondToLastPeriod = hostname.LastIndexOf(".", subHostname.LastIndexOf("."));
                    subDomain = hostname.Substring(0, secondToLastPeriod);
                }
            }

            return subDomain;
        }
    }
}
