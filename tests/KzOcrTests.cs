/*
 * Runs kzocr on files under tests/data and checks the JSON it prints: a pages array whose entries
 * carry a page number n and text boxes with x, y, w and h, which the range checks show to be
 * fractions of the page. It also checks that bad input exits 2 and a missing OCR language exits 3.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

public class KzOcrTests
{
    static JsonElement[] Pages(string file)
    {
        var (code, output, err) = Helper.Run("kzocr", new[] { Path.Combine("tests", "data", file) });
        // Passing stderr as the message shows the helper's own error when it fails.
        Assert.True(code == 0, err);
        return JsonDocument.Parse(output).RootElement.GetProperty("pages").EnumerateArray().ToArray();
    }

    static double Get(JsonElement box, string name) => box.GetProperty(name).GetDouble();

    // columns.png: "Left side" and "Right" on one line, far apart.
    [Fact]
    public void ImageWordsAreSplitIntoBoxesAtTheGap()
    {
        var page = Assert.Single(Pages("columns.png"));
        Assert.Equal(1, page.GetProperty("n").GetInt32());
        var boxes = page.GetProperty("boxes").EnumerateArray().ToArray();
        Assert.Equal(new[] { "Left side", "Right" }, boxes.Select(b => b.GetProperty("text").GetString()));
        // Each box's bottom edge, y plus h, lies within the page, between 0.1 and 1.
        Assert.All(boxes, b => Assert.InRange(Get(b, "y") + Get(b, "h"), 0.1, 1));
        // The left box ends before the right one starts, so the one text line was split at the gap
        // rather than kept as one box.
        Assert.True(Get(boxes[0], "x") + Get(boxes[0], "w") < Get(boxes[1], "x"));
        Assert.InRange(Get(boxes[0], "x") + Get(boxes[0], "w"), 0.1, 0.5);
    }

    // pages.pdf: "Hello" on page 1, "World" on page 2.
    [Fact]
    public void PdfPagesAreReadInOrder()
    {
        var pages = Pages("pages.pdf");
        Assert.Equal(new[] { 1, 2 }, pages.Select(p => p.GetProperty("n").GetInt32()));
        Assert.Equal(new[] { "Hello", "World" },
            pages.Select(p => Assert.Single(p.GetProperty("boxes").EnumerateArray()).GetProperty("text").GetString()));
    }

    [Fact]
    public void ErrorsExitWithTheirCodes()
    {
        string image = Path.Combine("tests", "data", "columns.png"), text = Path.GetTempFileName();
        File.WriteAllText(text, "neither a PDF nor an image");
        Assert.Equal(2, Helper.Run("kzocr", new[] { "tests/data/missing.png" }).Code);
        // A page list of 0 exits 2, as do a missing file and a file that is neither a PDF nor an
        // image.
        Assert.Equal(2, Helper.Run("kzocr", new[] { image, "--pages", "0" }).Code);
        Assert.Equal(2, Helper.Run("kzocr", new[] { text }).Code);
        // French has no OCR data here, nor has the invariant UI culture that LANG=C gives.
        var noLanguage = new Dictionary<string, string?> { ["LANG"] = "C", ["LC_ALL"] = "C" };
        var (code, _, err) = Helper.Run("kzocr", new[] { image, "--langs", "fr-FR" }, env: noLanguage);
        Assert.Equal(3, code);
        Assert.Equal("kzocr: no OCR language installed", err.Trim());
        File.Delete(text);
    }
}
