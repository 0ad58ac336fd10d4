/*
 * Drives the quote client end to end against a local quote service from the stubs project. One
 * test checks a connection code. The other runs a full quote through send, local booking,
 * repricing, the client's page visit, file upload and a final status read. Each test creates and
 * disposes its own service, so no state passes between them.
 */
using SolraZo.Core;
using SolraZo.Stubs;
using Xunit;

namespace SolraZo.Tests;

/// <summary>Job: asking a print shop for a quote and sending it the print file (AlrevioClient, against the
/// stubs/quote-service stand-in on a free loopback port).</summary>
public class AlrevioClientTests
{
    /// <summary>
    /// The service knows firms by their cleaned code, so the hyphenated lower-case code used below
    /// must be cleaned before lookup.
    /// </summary>
    static readonly Dictionary<string, string> Firms = new() { ["ALREVIO7QXM4P2R"] = "Studio North" };

    [Fact]
    public async Task Check_reads_back_who_a_known_code_belongs_to_and_refuses_an_unknown_one()
    {
        using var service = new QuoteService(Firms, "Accra Prints");
        var client = new AlrevioClient(service.Url);

        // The connection holds the cleaned code, the firm's name and the shop's name.
        Assert.Equal(new AlrevioConnection("ALREVIO7QXM4P2R", "Studio North", "Accra Prints"),
            await client.Check("alrevio-7qxm-4p2r", CancellationToken.None));
        // This code cleans to a valid 12 characters, so the refusal comes from the service, not
        // from Clean.
        var refused = await Assert.ThrowsAsync<AlrevioException>(() => client.Check("ZZZZ-9999-0000", CancellationToken.None));
        Assert.Equal("This shop has no firm with that code.", refused.Message);
    }

    [Fact]
    public async Task Send_Reprice_and_SendFile_carry_a_booked_quote_and_Status_reads_it_back()
    {
        using var service = new QuoteService(Firms, "Accra Prints");
        using var dir = new Shapes.TempDir();
        // The integration code is set before Send, which carries it with the quote.
        var client = new AlrevioClient(service.Url) { IntegrationCode = "ALREVIO7QXM4P2R" };
        // A 20 × 10 × 8 m building, 1,600 m³, measured at 1:100.
        var measure = AlrevioMeasure.From(Shapes.Result(Shapes.Box(0, 0, 0, 200, 100, 80)), 100);
        var contents = new AlrevioContents([new("Walls", 12)], [new("Furniture", 40)], 0);
        // The second name contains a slash and fails, while the first still uploads. Send reports
        // one sent and the service's problem text instead of throwing.
        AlrevioPreviewFile[] previews = [new("3d.jpg", [1, 2, 3], "image/jpeg"), new("bad/name.jpg", [4], "image/jpeg")];

        var quote = await client.Send("House", "House.rvt", "3D", "1.0", measure, contents, previews, _ => { }, CancellationToken.None);
        Assert.Equal([50.0, 100, 200, 500], quote.Prices.Select(p => p.Scale));
        // 595.2 g at 1:100 from the 1,600 m³ building. The price text uses the shop's currency,
        // not the firm's.
        Assert.Equal((595.2, "GHS 626"), (quote.Prices[1].Grams, quote.Prices[1].Text));
        Assert.Equal((1, "No such address."), (quote.PreviewsSent, quote.PreviewProblem));

        var book = new AlrevioBook(dir.File("quotes.dat"));
        book.Add(new AlrevioBookEntry(quote.Id, quote.Url, quote.UploadToken!, "House", 100, DateTime.UtcNow));
        // For filters the book by project name and site address, and exactly one entry must match.
        var entry = Assert.Single(book.For("House", client.SiteUrl));
        // Half the height: half the volume.
        var lower = AlrevioMeasure.From(Shapes.Result(Shapes.Box(0, 0, 0, 200, 100, 40)), 100);
        var repriced = await client.Reprice(entry, "1.0", lower, null, [], _ => { }, CancellationToken.None);
        // Halving the height halves the volume, so the grams halve from 595.2 to 297.6.
        Assert.Equal((297.6, 388.0), (repriced.Prices[1].Grams, repriced.Prices[1].Price));

        // The firm's client opens the quote page, chooses 1:100 and says the model looks right.
        using var browser = new HttpClient();
        // The query string makes the page record the client choosing 1:100 and confirming the
        // model. The page lists left-out categories with their counts.
        var page = await browser.GetStringAsync(quote.Url + "?scale=100&check=ok");
        Assert.Contains("Furniture (40)", page);
        await client.SendFile(entry, 100, [5, 6, 7], _ => { }, CancellationToken.None);
        // One byte over the limit is refused client-side with a message giving the limit in MB.
        var tooLarge = await Assert.ThrowsAsync<AlrevioException>(() =>
            client.SendFile(entry, 200, new byte[AlrevioConfig.MaxFileBytes + 1], _ => { }, CancellationToken.None));
        Assert.StartsWith("The print file is 95 MB; alrevio.store takes up to 95 MB.", tooLarge.Message);

        var status = await client.Status(quote.Id, CancellationToken.None);
        // Only the 1:100 upload is recorded, because the oversized 1:200 one was refused.
        Assert.Equal([100.0], status.FilesSent);
        Assert.Equal("opened by the client · client chose 1:100, GHS 388 · client says the model looks right · print file sent",
            status.Describe());
    }
}
