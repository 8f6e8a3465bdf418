/*
 * Checks that a sheet with a header row, a blank third column and a row without a title imports
 * into the store. A title that already exists in another letter case is skipped, and the result is
 * saved to snippets.json.
 */
using ClosedXML.Excel;
using PhrasePop.Core.Models;

namespace PhrasePop.Core.Tests;

public class ExcelImportTests
{
    [Fact]
    public void ImportsNewRowsIntoTheStoreAndSkipsExistingTitles()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "sheet.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Daten");
            ws.Cell(1, 1).Value = "Titel";
            ws.Cell(1, 2).Value = "Text";
            ws.Cell(1, 4).Value = "Kategorie";
            ws.Cell(2, 1).Value = "Gruss";
            ws.Cell(2, 2).Value = "Hallo Welt";
            ws.Cell(2, 4).Value = "Mail";
            ws.Cell(3, 1).Value = "vorhanden";
            ws.Cell(3, 2).Value = "doppelt";
            ws.Cell(4, 2).Value = "Nur Text";
            wb.SaveAs(path);
        }
        var core = new PhrasePopCore(dir);
        core.Snippets.Add(new Snippet { Id = "x", Title = "Vorhanden", Text = "alt" });

        var sheet = ExcelImport.ReadSheet(path);
        // Column indexes are zero-based: 0 is title, 1 is text and 3 is category, matching the
        // Kategorie header at index 3.
        var result = ExcelImport.ImportSnippets(core, sheet, 0, 1, 3, null);

        // The empty header cell gets a generated name, and the header row is not counted among the
        // rows.
        Assert.Equal(["Titel", "Text", "Spalte 3", "Kategorie"], sheet.Columns);
        Assert.Equal(3, sheet.Rows.Count);
        Assert.Equal(new ExcelImportResult(2, 1), result);
        var loaded = new PhrasePopCore(dir).Snippets;
        // Vorhanden was already there, so vorhanden is skipped, and the row without a title takes
        // its text as its title.
        Assert.Equal(["Vorhanden", "Gruss", "Nur Text"], loaded.Select(s => s.Title));
        Assert.Equal("Mail", loaded[1].Category);
        Assert.Null(loaded[2].Category);
        Assert.Equal("Nur Text", loaded[2].Text);
    }
}
