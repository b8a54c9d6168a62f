/*
 * Checks how ExUri maps an address to a mirror path and how link paths resolve against a page.
 * Mirror paths start with the host as a folder and keep the directories. A trailing slash maps to
 * default.html, and a query gives a number-named file that differs per query.
 */
using LocatorEngine;
using Xunit;

namespace LocatorEngine.Tests
{
    public class ExUriTests
    {
        [Fact]
        public void MirrorPathsKeepFoldersAndAreStableForQueries()
        {
            ExUri file = new ExUri("http://www.a.com/docs/x.html");
            Assert.Equal("/www.a.com/docs/x.html", file.RelativePathToDownload);
            Assert.Equal("/www.a.com/docs", file.RelativeFolderPath);
            // A folder address gets default.html inside that folder.
            Assert.Equal("/a.com/d/default.html", new ExUri("http://a.com/d/").RelativePathToDownload);
            // The same file in every process, and another one for another query.
            Assert.Equal("/a.com/d/-1675287701.html", new ExUri("http://a.com/d/?q=1").RelativePathToDownload);
            Assert.NotEqual(new ExUri("http://a.com/d/?q=1").RelativePathToDownload, new ExUri("http://a.com/d/?q=2").RelativePathToDownload);
        }

        [Fact]
        public void PathsResolveAgainstTheAddress()
        {
            ExUri page = new ExUri("http://www.a.com/docs/x.html");

            Assert.Equal("http://a.com/docs/sub/p.html", ExUri.GetLinkFromPath(page, "sub/p.html"));
            // "../" climbs from /docs to the root, and the HTML entity &amp; becomes a plain &.
            Assert.Equal("http://a.com/up.html?a=1&b=2", ExUri.GetLinkFromPath(page, "../up.html?a=1&amp;b=2"));
            // An absolute address comes back unchanged.
            Assert.Equal("http://b.com/z", ExUri.GetLinkFromPath(page, "http://b.com/z"));
            Assert.Equal("http://www.a.com/p.html", ExUri.GetUriFromPath(page, "/p.html").AbsoluteUri);
        }
    }
}
