/*
 * Runs the PDF page tools in Docs on blank PDFs from Make.Pdf. The pages differ only in width, so
 * the widths that Make.Pages reads back show which source page ended up where, and in what order.
 * Refusals are checked both by their ConvError message and by the folder being left with only the
 * source.
 */
using Talmemex;
using Xunit;

/// <summary>The PDF tools; pages are told apart by their widths, 100, 200 and 300 points.</summary>
public class DocsTests
{
    [Fact]
    public void SplitPdfGivesAFileAPage()
    {
        var folder = Docs.SplitPdf(Make.Pdf(Make.Dir(), "doc.pdf", 100, 200, 300));
        // The pages go into a new folder beside the source, named after it with " (pages)".
        Assert.Equal("doc (pages)", Path.GetFileName(folder));
        var files = Directory.GetFiles(folder).Order().ToArray();
        // Files are numbered from 1 as "name - n.pdf".
        Assert.Equal(new[] { "doc - 1.pdf", "doc - 2.pdf", "doc - 3.pdf" }, files.Select(Path.GetFileName));
        Assert.Equal(new[] { 100.0, 200, 300 }, files.Select(f => Assert.Single(Make.Pages(f)).Width));
    }

    [Fact]
    public void MergePdfJoinsInNameOrder()
    {
        var dir = Make.Dir();
        // A.pdf is passed second but sorts first by name, so its two pages lead.
        var merged = Docs.MergePdf(new[] { Make.Pdf(dir, "b.pdf", 300), Make.Pdf(dir, "A.pdf", 100, 200) });
        Assert.Equal("Merged.pdf", Path.GetFileName(merged));
        Assert.Equal(new[] { 100.0, 200, 300 }, Make.Pages(merged).Select(p => p.Width));
    }

    [Fact]
    public void ReorderPdfTakesListsAndRanges()
    {
        var src = Make.Pdf(Make.Dir(), "doc.pdf", 100, 200, 300);
        // A list gives pages in the order it is written.
        var picked = Docs.ReorderPdf(src, "3,1");
        Assert.Equal("doc (reordered).pdf", Path.GetFileName(picked));
        Assert.Equal(new[] { 300.0, 100 }, Make.Pages(picked).Select(p => p.Width));
        // A descending range gives the pages in reverse.
        Assert.Equal(new[] { 300.0, 200, 100 }, Make.Pages(Docs.ReorderPdf(src, "3-1")).Select(p => p.Width));
        // The Arabic comma works as a separator, and 9 (out of range) and "x" add nothing. 2 and
        // 2-3 give pages 2, 2, 3; a repeated page is kept twice.
        Assert.Equal(new[] { 200.0, 200, 300 }, Make.Pages(Docs.ReorderPdf(src, "2، 9 x 2-3")).Select(p => p.Width));

        // 0 and 9 are out of range and "four" is not a number, so nothing is left and the call
        // throws.
        var e = Assert.Throws<ConvError>(() => Docs.ReorderPdf(src, "0, 9, four"));
        Assert.Equal("No valid page numbers were given", e.Message);
    }

    [Fact]
    public void OrganizePdfKeepsOrderAndRotation()
    {
        // Each pair is a source page number and a rotation in degrees, and the output follows
        // their order.
        var output = Docs.OrganizePdf(Make.Pdf(Make.Dir(), "doc.pdf", 100, 200, 300), new[] { (3, 90), (1, 0) });
        Assert.Equal(new[] { (300.0, 90), (100.0, 0) }, Make.Pages(output));
        // Adding 270 to a page already at 90 gives 360, which is stored as 0, so rotations add up
        // modulo 360.
        Assert.Equal(new[] { (300.0, 0) }, Make.Pages(Docs.OrganizePdf(output, new[] { (1, 270) })));
    }

    [Fact]
    public void CompressPdfWithoutImagePagesIsRefusedAndLeavesNoFile()
    {
        var dir = Make.Dir();
        var src = Make.Pdf(dir, "plain.pdf", 100, 200);
        // Pages with no images give nothing to shrink, so the call is refused.
        var e = Assert.Throws<ConvError>(() => Docs.CompressPdf(src));
        Assert.Equal("This PDF is already as small as it can get", e.Message);
        // Only the source is left; no partial output is written.
        Assert.Single(Directory.GetFiles(dir));
    }
}
