/*
 * Checks how WebPageParser picks the page encoding, the title, the links and the trimmed copy. A
 * charset from the response is used first. Without one, a meta charset in any of three forms is
 * used, then a byte signature or the byte pattern alone, and utf-8 when a signature names an
 * unknown encoding. Links are resolved against the page or its base element, with repeats and
 * mailto or javascript targets dropped. A non-text type is not parsed.
 */
using System.Linq;
using System.Text;
using LocatorEngine;
using Xunit;

namespace LocatorEngine.Tests
{
    public class WebPageParserTests
    {
        // "Привет" in windows-1251, written as bytes so that the test does not register code pages itself.
        static readonly byte[] Privet = { 0xCF, 0xF0, 0xE8, 0xE2, 0xE5, 0xF2 };

        /// <summary>
        /// Only the title bytes are non-ASCII, so a correctly decoded title proves which encoding
        /// was chosen.
        /// </summary>
        static byte[] Cp1251Page(string head)
        {
            return Encoding.ASCII.GetBytes(head + "<title>").Concat(Privet).Concat(Encoding.ASCII.GetBytes("</title>")).ToArray();
        }

        static WebPageParser Parse(string address, string mime, string charset, byte[] data)
        {
            // The page is built at depth 2, so links found on it are expected at depth 3.
            WebPageParser parser = new WebPageParser(new ExUri(address, 2), mime, charset);
            parser.FlushData(data);
            return parser;
        }

        [Fact]
        public void EncodingComesFromTheResponse()
        {
            // The meta tag says utf-8, but the response charset wins.
            WebPageParser parser = Parse("http://a.com/p.html", "text/html", "windows-1251", Cp1251Page("<meta charset=\"utf-8\">"));

            Assert.Equal("windows-1251", parser.PageEncoding.WebName);
            Assert.Equal("Привет", parser.PageTitle);
        }

        [Theory]
        [InlineData("<meta charset=\"windows-1251\">")]
        [InlineData("<meta charset=windows-1251>")]
        [InlineData("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=windows-1251\">")]
        public void EncodingComesFromThePageCharset(string meta)
        {
            // With no response charset, the meta tag alone must select windows-1251.
            WebPageParser parser = Parse("http://a.com/p.html", "text/html", null, Cp1251Page(meta));

            Assert.Equal("windows-1251", parser.PageEncoding.WebName);
            Assert.Equal("Привет", parser.PageTitle);
        }

        [Theory]
        [InlineData("utf-8", true)]
        [InlineData("utf-16", true)]
        [InlineData("utf-16BE", true)]
        [InlineData("utf-32", true)]
        [InlineData("utf-32BE", true)]
        [InlineData("utf-7", true)]
        [InlineData("utf-16", false)]
        [InlineData("utf-16BE", false)]
        public void EncodingComesFromTheBytes(string name, bool signature)
        {
            // The last character gives the byte pair 00 01 in big-endian UTF-16.
            string html = "<html><title>Test</title></html>\u0001";
            // The utf-7 case is written by hand as ASCII text led by its signature; the others
            // prepend the encoding's preamble only when signature is true.
            byte[] data = name == "utf-7"
                ? Encoding.ASCII.GetBytes("+/v8-" + html)
                : (signature ? Encoding.GetEncoding(name).GetPreamble() : new byte[0]).Concat(Encoding.GetEncoding(name).GetBytes(html)).ToArray();

            WebPageParser parser = Parse("http://a.com/p.html", "text/html", null, data);

            // The exact WebName is compared, so big-endian and little-endian forms must be told
            // apart.
            Assert.Equal(name, parser.PageEncoding.WebName);
            Assert.Equal("Test", parser.PageTitle);
        }

        [Fact]
        public void EncodingComesFromTheBytesWhenTheSignatureNamesAnUnknownOne()
        {
            // SCSU's signature names an encoding that .NET does not have.
            byte[] data = new byte[] { 0x0E, 0xFE, 0xFF }.Concat(Encoding.ASCII.GetBytes("<title>Test</title>")).ToArray();
            // The signature is recognized but cannot be honoured, so the parser falls back to
            // utf-8.
            WebPageParser parser = Parse("http://a.com/p.html", "text/html", null, data);

            Assert.Equal("utf-8", parser.PageEncoding.WebName);
            Assert.Equal("Test", parser.PageTitle);
        }

        [Fact]
        public void PageTitleComesFromTheTitleOrTheFileName()
        {
            // The entity is decoded and the surrounding spaces are trimmed.
            Assert.Equal("A & B", Parse("http://a.com/dir/page.html", "text/html", null, Encoding.UTF8.GetBytes("<title> A &amp; B </title>")).PageTitle);
            // With no title element, the last path segment of the address is used.
            Assert.Equal("page.html", Parse("http://a.com/dir/page.html", "text/html", null, Encoding.UTF8.GetBytes("<p>no title</p>")).PageTitle);
        }

        [Fact]
        public void PageUriesAreResolvedUniqueLinks()
        {
            WebPageParser parser = Parse("http://www.a.com/dir/page.html", "text/html", null, Encoding.UTF8.GetBytes(
                "<a href=\"sub/p.html\">p</a><a href='http://B.com/x/index.php?id=5'>b</a><a href=\"mailto:me@a.com\">m</a>" +
                "<a href=\"javascript:void(0)\">j</a><a href=\"sub/p.html#top\">again</a><img src=\"/img/l.png\">" +
                "<a href=\"http://b.com:8080/y.html\">port</a><a href=\"q.html?t=10:30\">colon</a>"));

            Assert.Equal(new[] { "http://www.a.com/dir/sub/p.html", "http://b.com/x/?id=5", "http://www.a.com/img/l.png",
                "http://b.com:8080/y.html", "http://www.a.com/dir/q.html?t=10:30" },
                parser.PageUries.Select(uri => uri.AbsoluteUri));
            // Each link sits one level below the page: 2 + 1.
            Assert.All(parser.PageUries, uri => Assert.Equal(3, uri.Depth));
            Assert.All(parser.PageUries, uri => Assert.Equal("http://www.a.com/dir/page.html", uri.ParentLink));

            // The base element replaces the page address as the base for relative links.
            WebPageParser based = Parse("http://a.com/p.html", "text/html", null, Encoding.UTF8.GetBytes(
                "<base href=\"http://b.com/base/\"><title>T</title><a href=\"x.html\">x</a>"));
            Assert.Contains("http://b.com/base/x.html", based.PageUries.Select(uri => uri.AbsoluteUri));
        }

        [Fact]
        public void TrimmedDataLosesNoindexPartsOfTextOnly()
        {
            byte[] data = Encoding.UTF8.GetBytes("<p>a</p><noindex><a href=\"x.html\">secret</a></noindex><p>b</p>");
            // The noindex element and all its content go, and the rest is byte-identical.
            Assert.Equal("<p>a</p><p>b</p>", Encoding.UTF8.GetString(Parse("http://a.com/p.html", "text/html", null, data).GetTrimmedData(data)));

            WebPageParser image = Parse("http://a.com/p.png", "image/png", null, data);
            Assert.False(image.CanParseObject);
            // The very same array comes back, not a copy, for a type the parser cannot read.
            Assert.Same(data, image.GetTrimmedData(data));
            Assert.Empty(image.PageUries);
        }
    }
}
