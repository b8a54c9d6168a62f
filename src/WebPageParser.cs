/*
 * Handles one downloaded response: it decides from the MIME type whether the body is text, settles
 * the character encoding (header, byte-order mark, zero-byte pattern or meta charset) and decodes
 * the bytes. FlushData must be called with the body before PageUries or PageTitle is read, since
 * both lazily work on the text it stores. Links from href/src attributes are resolved against a
 * base tag or the root address, normalized with UriNormalizer, deduplicated by their www-less form
 * and returned as ExUri one level deeper than the root. GetTrimmedData separately cuts noindex
 * regions out of a buffer, and Dispose drops the link list and the text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace LocatorEngine
{
    public class WebPageParser : IDisposable
    {
        /// <summary>
        /// Either "&lt;title ...&gt;text&lt;/title&gt;", tolerating non-word characters around the
        /// tag names, or a self-closing form whose text runs up to the '/'. The captured text
        /// cannot contain '&lt;'.
        /// </summary>
        const string titlePattern = "<[^\\w]*title\\b[^>]*?>(?<text>[^<]+)<[^\\w]*/[^\\w]*title[^\\w]*>|<[^\\w]*title\\b[^>]*?(?<text>[^<]+)/[^\\w]*>";
        /// <summary>
        /// Captures the charset name up to whitespace, a quote or '&gt;', e.g. "windows-1251" from
        /// &lt;meta charset="windows-1251"&gt;.
        /// </summary>
        const string encodingPattern = @"charset=[""']?(?<Charset>[^\s""'>]+)";
        ExUri _rootUri;
        string _text;
        string _mime;
        List<ExUri> _uries;
        string _pageTitle;
        /// <summary>
        /// Stays true until the header names a known encoding or a meta charset is found; while
        /// true, FlushData sniffs every buffer.
        /// </summary>
        bool _needActualizeEncoding = true;

        Regex _titleRegex = new Regex(titlePattern, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
        bool? _canParse = null;
        Regex _encodingRegex = new Regex(encodingPattern, RegexOptions.None);
        Encoding _encoding = Encoding.UTF8;
        /// <summary>
        /// Collects decoded text across FlushData calls for the meta charset search, and is emptied
        /// when another encoding is adopted.
        /// </summary>
        StringBuilder textBuilder = new StringBuilder();
        /// <summary>
        /// Captures the href of a base tag; no options are passed, so matching is case-sensitive.
        /// </summary>
        string basePattern = @"<(?<tag>\s*base\s*)>\s*href=""(?<uri>[^""]*)""\s*</\k<tag>> |<base\s*href=""(?<uri>[^""]*)""\s*/?\s*>";
        /// <summary>
        /// Matches both the opening and the closing noindex tag, allowing control or format
        /// characters after '&lt;' and before '&gt;'.
        /// </summary>
        string noIndexPattern = @"<\p{C}*(/|)noindex\p{C}*>";

        static WebPageParser()
        {
            // Runs once per process before the first instance, so Encoding.GetEncoding also
            // accepts legacy code pages such as windows-1251.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public WebPageParser(ExUri rootUri, string responseMimeType, string responseEncoding)
        {
            _rootUri = rootUri;
            _mime = responseMimeType;
            // A known header encoding is fixed here and sniffing is turned off; an unknown or
            // empty one leaves UTF-8 and sniffing on.
            GetEncoding(responseEncoding);
        }

        public List<ExUri> PageUries
        {
            get
            {
                // An empty list counts as not computed, so a page without links is parsed again on
                // every read.
                if (_uries == null || _uries.Count == 0)
                {
                    _uries = GetUries(_text);
                }
                return _uries;
            }
        }

        public string PageTitle
        {
            get
            {
                if (string.IsNullOrEmpty(_pageTitle))
                {
                    _pageTitle = GetPageTitle(_text);
                }
                return _pageTitle;
            }
        }
        private List<ExUri> GetUries(string text)
        {
            
            UriNormalizer normalizer = new UriNormalizer();
            List<ExUri> resultCollection = new List<ExUri>();
            if (string.IsNullOrEmpty(text))
            {
                return resultCollection;
            }

            // get base uri
            Uri baseUri = GetBaseUri(text);
            
            // The Link group stops at a quote, '#' or '>', so fragments never reach the link.
            string pattern = "(href|HREF|src|SRC)[]*=[]*[\"']*(?<Link>[^\"'#>]*)[\"']*";
            MatchCollection matches = new Regex(pattern, RegexOptions.Compiled).Matches(text);
            Dictionary<string, bool> dictionary = new Dictionary<string, bool>();
            string link;
            string normalizedUri;
            foreach (Match match in matches)
            {
                link = match.Groups["Link"].Value.Trim(new char[] { '\"', '\'', '#', ' ', '>', '\t' });
                
                if (!string.IsNullOrEmpty(link))
                {
                    link = HttpUtility.HtmlDecode(link);
                    
                    try
                    {
                        // A colon after a '/' or '?' belongs to the path, port or query, not to a scheme.
                        int schemeEnd = link.IndexOf(":");
                        bool justUri = schemeEnd < 7 || link.IndexOfAny(new char[] { '/', '?' }, 0, schemeEnd) != -1;
                        if (link.StartsWith(Uri.UriSchemeMailto, StringComparison.InvariantCultureIgnoreCase) || !justUri)
                        {
                            continue;
                        }

                        // The "http" prefix also covers "https". A relative link is resolved
                        // against the base tag when one exists, otherwise against the page's own
                        // address.
                        if (!link.StartsWith(Uri.UriSchemeHttp, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (baseUri != null)
                            {
                                link = new Uri(baseUri, link).AbsoluteUri;
                            }
                            else
                            {
                                link = new Uri(_rootUri, link).AbsoluteUri;
                            }
                        }
                        else
                        {
                            // Fragments such as "http:" are too short to be an address and are
                            // dropped.
                            if (link.Length < 7)
                            {
                                continue;
                            }
                        }
                        normalizedUri = normalizer.NormalizeUri(new Uri(link));
                        ExUri newUri = new ExUri(normalizedUri, _rootUri.Depth + 1);

                        
                        string trimmedUri = newUri.TrimmedUri;
                        if (!dictionary.ContainsKey(trimmedUri))
                        {
                            newUri.ParentLink = _rootUri.AbsoluteUri;
                            // Only http, https and ftp links are returned; e.g. a "file:" link is
                            // dropped.
                            if (trimmedUri.StartsWith(Uri.UriSchemeHttp, StringComparison.InvariantCultureIgnoreCase) || trimmedUri.StartsWith(Uri.UriSchemeFtp, StringComparison.InvariantCultureIgnoreCase))
                            {
                                resultCollection.Add(newUri);
                            }

                            dictionary.Add(trimmedUri, false);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            dictionary.Clear();
            return resultCollection;
        }
        /// <summary>
        /// Falls back to the file name of the page when no title is found or the text is empty.
        /// </summary>
        private string GetPageTitle(string text)
        {
            string title = string.Empty;
            if (!string.IsNullOrEmpty(text))
            {
                Match match = _titleRegex.Match(text);
                if (match.Success)
                {
                    title = match.Groups["text"].Value.Trim();
                }
            }
            if (string.IsNullOrEmpty(title))
            {
                title = GetDefaultTitle();
            }
            return title;
        }
        /// <summary>
        /// Uses the last segment of the local file path, e.g. "page.html".
        /// </summary>
        private string GetDefaultTitle()
        {
            // With no separator, LastIndexOf gives -1 and the whole path is used; "/docs/" yields
            // "default.html".
            return HttpUtility.HtmlDecode(_rootUri.RelativePathToDownload.Substring(_rootUri.RelativePathToDownload.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1));
        }
        public bool CanParseObject
        {
            get
            {
                if (_canParse == null)
                {
                    _canParse = CanParse();
                }
                return (bool)_canParse;
            }
        }
        private bool CanParse()
        {
            // Any MIME type containing "text" passes, e.g. "text/html" and "text/css", but not
            // "application/json".
            if (_mime.ToLowerInvariant().Contains("text"))
            {
                return true;
            }
            return false;
        }

        public Encoding PageEncoding
        {
            get
            {
                return _encoding;
            }
        }


        private void GetEncoding(string contentEncoding)
        {
            try
            {
                if (!string.IsNullOrEmpty(contentEncoding))
                {
                    try
                    {
                        _encoding = Encoding.GetEncoding(contentEncoding);
                        _needActualizeEncoding = false;
                    }
                    catch
                    {
                        _encoding = Encoding.UTF8;
                    }
                }
            }
            catch
            {
                _encoding = Encoding.UTF8;
            }
        }

        /// <summary>
        /// Looks for the first "charset=" in the text; once found, detection is switched off even
        /// if the name is unknown and UTF-8 is used. Without one, the current guess is kept.
        /// </summary>
        private Encoding GetEncoding(StringBuilder sbtext)
        {
            //look for meta encoding
            MatchCollection matches = _encodingRegex.Matches(sbtext.ToString());
            Encoding parserEncoding;
            if (matches.Count > 0)
            {
                _needActualizeEncoding = false;
                try
                {
                    parserEncoding = Encoding.GetEncoding(matches[0].Groups["Charset"].Value);
                }
                catch
                {
                    // unknown encoding; switch to default
                    parserEncoding = Encoding.UTF8;
                }
            }
            else
            {
                // not found; keep the guess
                return PageEncoding;
            }
            return parserEncoding;
        }

        /// <summary>
        /// While detection is on, each buffer is first sniffed for a byte-order mark or zero-byte
        /// pattern, which overwrites the current encoding. It is then appended to textBuilder, and
        /// a differing meta charset is adopted. The buffer is decoded last, with whatever encoding
        /// resulted.
        /// </summary>
        public void FlushData(byte[] data)
        {
            if (CanParseObject)
            {
                
                if (_needActualizeEncoding)
                {
                    FindEncodingByBytes(data);
                    textBuilder.Append(PageEncoding.GetString(data, 0, data.Length));                    
                    Encoding enc = GetEncoding(textBuilder);
                    if (enc != PageEncoding)
                    {                        
                        _encoding = enc;
                        textBuilder.Remove(0, textBuilder.Length);
                    }
                }
                // Holds only the latest buffer, with HTML entities decoded.
                _text = GetTextFromData(data);
            }
        }

        private string GetTextFromData(byte[] data)
        {
            return HttpUtility.HtmlDecode(PageEncoding.GetString(data, 0, data.Length));
        }

        private byte[] GetDataFromText(string text)
        {
            return PageEncoding.GetBytes(text);
        }

        /// <summary>
        /// Returns null when there is no base tag or its href is relative or malformed, so links
        /// fall back to the root address.
        /// </summary>
        private Uri GetBaseUri(string text)
        {
            try
            {
                Match m1 = Regex.Match(text, basePattern);

                if (m1.Success)
                {
                    return new Uri(m1.Groups["uri"].Value.Trim());
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Walks consecutive tag matches and removes each opening tag directly followed by a
        /// closing tag, with everything between. Match indexes refer to the unmodified text, so
        /// indexOffset subtracts what has already been cut. For
        /// "a&lt;noindex&gt;b&lt;/noindex&gt;c&lt;noindex&gt;d&lt;/noindex&gt;e" the first cut is
        /// 20 characters at 1, the second starts at 22 − 20 = 2, giving "ace". When tags are
        /// nested, only the inner pair goes.
        /// </summary>
        private string RemoveNonIndexText(string text)
        {
            int indexOffset = 0;
            Match m1 = Regex.Match(text, noIndexPattern, RegexOptions.Multiline);
            if (!m1.Success)
            {
                return text;
            }

            Match m2 = m1.NextMatch();
            while (m2.Success)
            {
                if (!m1.Value.Contains("/") && m2.Value.Contains("/"))
                {
                    // is parent found do trimming
                    int lengthText = (m2.Index + m2.Length) - m1.Index;
                    
                    text = text.Remove(m1.Index - indexOffset, lengthText);
                    indexOffset += lengthText;
                }
                m1 = m2;
                m2 = m1.NextMatch();
            }
            return text;
        }
        /// <summary>
        /// Non-text data comes back unchanged. Text is decoded with the current encoding, entities
        /// included, trimmed and re-encoded, so entities come back as literal characters.
        /// </summary>
        public byte[] GetTrimmedData(byte []data)
        {
            if (!CanParseObject)
            {
                return data;
            }            
            string text = GetTextFromData(data);
            text = RemoveNonIndexText(text);
            return GetDataFromText(text);
        }
        private void FindEncodingByBytes(byte[] data)
        {
            try
            {
                // A byte-order mark wins; with none, the zero-byte guess decides.
                _encoding = GetBomByteEncoding(data);
            }
            catch (ArgumentException)
            {
                // the signature names an encoding .NET does not have; guess from the byte pattern
                _encoding = null;
            }
            if (_encoding == null)
            {
                _encoding = GetDefaultByteEncoding(data);
            }
        }

        /// <summary>
        /// Looks at byte pairs where exactly one byte is zero. If every such pair has the zero
        /// first, big-endian UTF-16 is chosen; if every one has it second, little-endian; otherwise
        /// UTF-8.
        /// </summary>
        private Encoding GetDefaultByteEncoding(byte[] data)
        {
            // Pairs are taken at even offsets and an odd last byte is ignored. For "a\0b\0" both
            // pairs have the zero second, so little-endian UTF-16 is chosen; plain ASCII has no
            // zero bytes and gives UTF-8.
            if(data == null)
            {
                return Encoding.UTF8;
            }

            int countLenght = 0;

            int firstByteZero = 0;
            int secondByteZero = 0;
            for (int i = 0; i < data.Length - 1; i += 2)
            {

                // let’s encode ASCII letters only
                if (data[i] == 0 && data[i + 1] > 0 || data[i] > 0 && data[i + 1] == 0)
                {

                    if (data[i] == 0 && data[i + 1] > 0)//there is symbol in second byte
                    {
                        firstByteZero++;
                    }
                    else//there is symbol in first byte
                    {
                        secondByteZero++;
                    }
                    countLenght++;
                }
            }

            if (countLenght > 0)//hight chance that text is Unicode
            {
                if ((countLenght == firstByteZero || countLenght == secondByteZero))//that is real Unicode
                {
                    if (countLenght == firstByteZero)
                    {
                        return Encoding.BigEndianUnicode;
                    }
                    return Encoding.Unicode;

                }
            }

            return Encoding.UTF8;
        }
        private Encoding GetBomByteEncoding(Byte[] data)
        {
            //Here is map of byte order signatures
            //# Table of BOM signatures for IANA-registered Charsets,
            //# as of September 29, 2009
            //# See http://www.iana.org/assignments/character-sets
            //EF BB BF  UTF-8
            //FE FF     UTF-16, big-endian
            //FF FE     UTF-16, little-endian
            //FF FE 00 00   UTF-32, little-endian
            //00 00 FE FF   UTF-32, big-endian
            //0E FE FF  SCSU
            //FB EE 28  BOCU-1
            //2B 2F 76 38   UTF-7
            //2B 2F 76 39   UTF-7
            //2B 2F 76 2B   UTF-7
            //2B 2F 76 2F   UTF-7
            //2B 2F 76 38 2D    UTF-7
            //DD 73 66 73   UTF-EBCDIC
            //84 31 95 33   GB-18030

            // Needs at least five bytes because up to five are examined; shorter data has no
            // signature.
            if (data == null || data.Length < 5)
            {
                // A buffer under five bytes gives null even when it starts with the three-byte
                // UTF-8 mark.
                return null;
            }
            byte[] dataSignature = new byte[5];
            for (int i = 0; i < 5; i++)
            {
                dataSignature[i] = data[i];

            }
            if (dataSignature[0] == 0xEF && dataSignature[1] == 0xBB && dataSignature[2] == 0xBF)
            {
                return Encoding.UTF8;
            }
            else if (dataSignature[0] == 0xFE && dataSignature[1] == 0xFF)
            {
                return Encoding.BigEndianUnicode; // utf-16be
            }
            else if (dataSignature[0] == 0xFF && dataSignature[1] == 0xFE && dataSignature[2] == 0x00 && dataSignature[3] == 0x00)
            {
                return Encoding.UTF32;
            }
            else if (dataSignature[0] == 0xFF && dataSignature[1] == 0xFE)
            {
                return Encoding.Unicode; //utf-16
            }
            else if (dataSignature[0] == 0x00 && dataSignature[1] == 0x00 && dataSignature[2] == 0xFE && dataSignature[3] == 0xFF)
            {
                return new UTF32Encoding(true, true);
            }
            else if (dataSignature[0] == 0x0E && dataSignature[1] == 0xFE && dataSignature[2] == 0xFF)
            {
                // GetEncoding throws ArgumentException for a name the runtime does not know, and
                // FindEncodingByBytes catches it.
                return Encoding.GetEncoding("SCSU");

            }
            else if (dataSignature[0] == 0xFB && dataSignature[1] == 0xEE && dataSignature[2] == 0x28)
            {

                return Encoding.GetEncoding("BOCU-1");

            }
            else if (dataSignature[0] == 0x2B && dataSignature[1] == 0x2F)
            {
                if (
                    (dataSignature[2] == 0x76 && dataSignature[3] == 0x38 && dataSignature[4] == 0x2D) ||
                    (dataSignature[2] == 0x76 && dataSignature[3] == 0x38) ||
                    (dataSignature[2] == 0x76 && dataSignature[3] == 0x39) ||
                    (dataSignature[2] == 0x76 && dataSignature[3] == 0x2B) ||
                    (dataSignature[2] == 0x76 && dataSignature[3] == 0x2F))
                {
                    return Encoding.UTF7;
                }
            }
            else if (dataSignature[0] == 0xDD && dataSignature[1] == 0x73 && dataSignature[2] == 0x66 && dataSignature[3] == 0x73)
            {
                return Encoding.GetEncoding("UTF-EBCDIC");
            }
            return null;
        }


        /// <summary>
        /// Reading PageUries here parses the links first if they were never read.
        /// </summary>
        public void Dispose()
        {
            PageUries.Clear();
            _text = null;
        }
    }
}
