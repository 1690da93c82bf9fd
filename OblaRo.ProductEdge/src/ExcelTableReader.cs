using System.IO.Compression;
using System.Security.Cryptography;
using ExcelDataReader;

namespace OblaRo.ProductEdge;

/// <summary>
/// One sheet of a read workbook, with each row held as an array of cell strings.
/// </summary>
public sealed record ImportSheet(string Name,string[][] Rows);
/// <summary>
/// A read workbook with the SHA-256 of its file content.
/// </summary>
public sealed record ImportWorkbook(string FileName,string Sha256,ImportSheet[] Sheets);
/// <summary>
/// Reads the first sheet of an .xls or .xlsx file with the spreadsheet import's workbook reader
/// (its size, sheet and cell limits included).
/// </summary>
public sealed class XlsSheetReader
{
    public ImportSheet ReadFirst(byte[] bytes, string fileName) => SpreadsheetImportWorkbook.Read(bytes, fileName).Sheets.FirstOrDefault() ?? new ImportSheet("", []);
}
