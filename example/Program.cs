/*
 * Reads a saved page from disk and parses it as if downloaded from the given address, with an
 * optional MIME type and charset. The page is fed once through FlushData before any results are
 * read. Then the program prints the mirror path, the encoding, the title and every link with its
 * depth and mirror path. It also prints the normalized link list and the page text with its
 * trimmed parts removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LocatorEngine;

// The caller's part for one downloaded page: dotnet run --project example -- <page address> <file> [mime type] [charset]
if (args.Length < 2)
{
    Console.WriteLine("usage: dotnet run --project example -- <page address> <file> [mime type] [charset]");
    // A non-zero exit code marks a call with too few arguments.
    return 1;
}

ExUri page = new ExUri(args[0]);
byte[] data = File.ReadAllBytes(args[1]);
// The MIME type defaults to text/html; a null charset leaves the parser to find the encoding from
// the page itself, as the tests show.
using (WebPageParser parser = new WebPageParser(page, args.Length > 2 ? args[2] : "text/html", args.Length > 3 ? args[3] : null))
{
    parser.FlushData(data);
    Console.WriteLine("mirror file: " + page.RelativePathToDownload);
    Console.WriteLine("can parse: " + parser.CanParseObject);
    Console.WriteLine("encoding: " + parser.PageEncoding.WebName);
    Console.WriteLine("title: " + parser.PageTitle);
    List<string> links = new List<string>();
    foreach (ExUri link in parser.PageUries)
    {
        Console.WriteLine("link: " + link.AbsoluteUri + " depth " + link.Depth + " mirror " + link.RelativePathToDownload);
        links.Add(link.AbsoluteUri);
    }
    // Built with true, as in the test that drops www and repeated addresses.
    foreach (string link in new UriNormalizer(true).NormalizeUries(links))
    {
        Console.WriteLine("normalized: " + link);
    }
    Console.WriteLine("trimmed copy:");
    // The trimmed bytes stay in the page's encoding, so they are decoded with PageEncoding.
    Console.WriteLine(parser.PageEncoding.GetString(parser.GetTrimmedData(data)));
}
return 0;
