using ClosedXML.Excel;
using PhrasePop.Core.Models;

namespace PhrasePop.Core;

public static class ExcelImport
{
    public static ExcelSheet ReadSheet(string path)
    {
        using XLWorkbook wb = new(path);
        IXLWorksheet? sheet = wb.Worksheets.FirstOrDefault(w => w.Visibility == XLWorksheetVisibility.Visible) ?? wb.Worksheets.First();
        IXLRange? range = sheet.RangeUsed();
        if (range == null) return new ExcelSheet([], []);
        var rows = range.RowsUsed().ToList();
        int columnCount = range.ColumnCount();

        var columns = rows[0].Cells(1, columnCount)
            .Select(c => c.GetString().Trim())
            .ToList();
        for (int i = 0; i < columns.Count; i++)
            if (columns[i].Length == 0) columns[i] = $"Spalte {i + 1}";

        var data = rows.Skip(1)
            .Select(r => Enumerable.Range(1, columnCount).Select(i => r.Cell(i).GetString().Trim()).ToArray())
            .Where(cells => cells.Any(c => c.Length > 0))
            .ToList();

        return new ExcelSheet(columns, data);
    }

    /// <summary>Imports selected columns as snippets. Rows whose title already exists are skipped.</summary>
    public static ExcelImportResult ImportSnippets(PhrasePopCore core, ExcelSheet sheet, int titleColumn, int textColumn, int? categoryColumn, string? fixedCategory)
    {
        var existing = new HashSet<string>(core.Snippets.Select(s => s.Title), StringComparer.OrdinalIgnoreCase);
        int added = 0, skipped = 0;

        foreach (string[] row in sheet.Rows)
        {
            string title = Cell(row, titleColumn).Trim();
            string text = Cell(row, textColumn).Trim();
            if (title.Length == 0 && text.Length == 0) continue;
            if (title.Length == 0) title = text;
            if (!existing.Add(title)) { skipped++; continue; }

            string category = categoryColumn is int ci ? Cell(row, ci).Trim() : (fixedCategory?.Trim() ?? "");
            core.Snippets.Add(new Snippet
            {
                Id = Guid.NewGuid().ToString("N"),
                Title = title,
                Text = text,
                Category = string.IsNullOrWhiteSpace(category) ? null : category
            });
            added++;
        }

        if (added > 0) core.SaveSnippets();
        return new ExcelImportResult(added, skipped);
    }

    private static string Cell(string[] row, int index) => index >= 0 && index < row.Length ? row[index] : "";
}

/// <summary>The first visible sheet: header names (empty ones as "Spalte N") and the non-empty data rows.</summary>
public sealed record ExcelSheet(IReadOnlyList<string> Columns, IReadOnlyList<string[]> Rows);

public sealed record ExcelImportResult(int Added, int Skipped);
