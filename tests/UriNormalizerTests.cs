/*
 * Checks that NormalizeUries makes addresses canonical and drops repeats while keeping first-seen
 * order.
 */
using System.Collections.Generic;
using LocatorEngine;
using Xunit;

namespace LocatorEngine.Tests
{
    public class UriNormalizerTests
    {
        [Fact]
        public void NormalizeUriesGivesCanonicalUniqueAddresses()
        {
            List<string> result = new UriNormalizer(true).NormalizeUries(new List<string>
            {
                "http://www.A.com/x/index.php?id=5", "http://a.com/x/?id=5", "http://a.com/x/?id=6",
                "http://a.com/a/default.aspx", "http://a.com/s?b=1&a=2", "http://a.com/s?a=2&b=1",
                "http://a.com/p.html#top", " http://a.com/a%2fb ", "http://a.com/?r=/index.html", "http://a.com/?r=/default.aspx"
            });

            // Eight results from ten inputs: the second "/x/?id=5" and the reordered "s?a=2&b=1"
            // repeat earlier ones. Default file names inside query values stay.
            Assert.Equal(new List<string>
            {
                "http://a.com/x/?id=5", "http://a.com/x/?id=6", "http://a.com/a/", "http://a.com/s?a=2&b=1",
                "http://a.com/p.html", "http://a.com/a%2Fb", "http://a.com/?r=/index.html", "http://a.com/?r=/default.aspx"
            }, result);
        }

        [Fact]
        public void NormalizeUriesKeepsWwwAndDuplicatesWhenAsked()
        {
            List<string> result = new UriNormalizer(false, false).NormalizeUries(new List<string> { "http://www.a.com/", "http://www.a.com/" });

            Assert.Equal(new List<string> { "http://www.a.com/", "http://www.a.com/" }, result);
        }
    }
}
