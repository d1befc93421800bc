using System.Security.Cryptography;
using CalraTor.Core.Workspace;
using ClosedXML.Excel;

namespace CalraTor.Tests;

/// <summary>A protector of the tests' own: a marked XOR, refused when the mark is missing.</summary>
public sealed class TestProtector : ISecretProtector
{
    public byte[] Protect(byte[] data) => [0x7E, .. data.Select(b => (byte)(b ^ 0x5A))];

    public byte[] Unprotect(byte[] data) => data is [0x7E, .. var rest]
        ? rest.Select(b => (byte)(b ^ 0x5A)).ToArray()
        : throw new CryptographicException("Not sealed here.");
}

/// <summary>A temporary folder holding small reports written by the tests.</summary>
public sealed class TestFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("calrator-").FullName;

    public string File(string name, string text)
    {
        var path = System.IO.Path.Combine(Path, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public string File(string name, byte[] bytes)
    {
        var path = System.IO.Path.Combine(Path, name);
        System.IO.File.WriteAllBytes(path, bytes);
        return path;
    }

    public const string AdministratorName = "MonthlyBondsReport 3-2025_20250405.csv";

    /// <summary>
    /// Four bonds: one the agency holds under the same reference, one at the same unit written
    /// another way, one at the same house for a different amount, one the agency does not list;
    /// a line after the trailer is not a bond.
    /// </summary>
    public string Administrator(int extraBonds = 0) => File(AdministratorName,
        "Report,Monthly bonds\n\n" +
        "FULL Bond Ref,Bond Address,Agent,Owners,Tenants,Bond Amount,Pet Bond,Bond Lodgement Date,Bond Status,CURRENT balance\n" +
        "38563/25,\"12 Smith Street, Nedlands WA 6009\",Acme Realty,O One,John Citizen,2000.00,0.00,11-Sep-25,Active,2000.00\n" +
        "40001/25,\"Unit 3, 7 Beach Rd, Cottesloe WA 6011\",Acme Realty,O Two,Ann Lee,1800.00,0.00,02-Oct-25,Active,1800.00\n" +
        "40002/25,9 Hill St Mosman Park 6012,Acme Realty,O Three,Bo Chan,1600.00,0.00,03-Oct-25,Active,1600.00\n" +
        "40003/25,\"1 Lonely Way, Perth WA 6000\",Acme Realty,O Four,Sam Hill,1000.00,0.00,04-Oct-25,Active,1000.00\n" +
        string.Concat(Enumerable.Range(1, extraBonds).Select(i =>
            $"{50000 + i}/25,\"{i} Long Street, Perth WA 6000\",Acme Realty,Owner {i},Tenant {i},500.00,0.00,04-Oct-25,Active,500.00\n")) +
        $"COUNT,{4 + extraBonds},,,,,,,,SUM:$6400.00\n\nReport produced 03-Dec-26 09:14\n");

    /// <summary>The agency's side of <see cref="Administrator"/>, with one bond of its own and a rental application.</summary>
    public string PropertyTree() => File("bonds.csv",
        "Company Name:,Acme Realty\nDate:,31/03/2025\n\n" +
        "Tenancy,Property,Bond Ref,Description,Held By Authority,Current Rent\n" +
        "John Citizen,\"12 Smith St, Nedlands WA 6009\",38563/25,Bond,2000.00,500.00 PW\n" +
        "Ann Lee,\"3/7 Beach Road, Cottesloe WA 6011\",,Bond,1800.00,\n" +
        "Bo Chan,9 Hill Street Mosman Park,,Bond,1500.00,\n" +
        "Kim Ng,\"5 Other Ave, Subiaco WA 6008\",,Bond, lodged late,900.00,\n" +
        "Applicant,\"8 New Pde, Perth WA 6000\",,Application,0.00,\n" +
        "Total,,,,6200.00,\n");

    public string Ailo() => File("Bonds_20250331_101500.csv",
        "Ailo bond report\n" +
        "Properties,Renters,Reference,Bond held,Weekly rent,Monthly rent\n" +
        "\"12 Smith St, Nedlands WA 6009\",John Citizen,38563/25,2000.00,,2166.67\n" +
        "\"Unit 3, 7 Beach Road, Cottesloe\",Ann Lee,,1800.00,450.00,\n");

    public string PropertyMe()
    {
        using var wb = new XLWorkbook();
        var sheet = wb.AddWorksheet("Tenant Bonds");
        sheet.Cell(1, 1).Value = "Tenant bonds report";
        string[][] rows =
        [
            ["Property", "Tenant", "Bond Held", "Bond Reference", "Rent", "Rent Period"],
            ["12 Smith Street, Nedlands WA 6009", "John Citizen", "2000", "38563/25", "500", "Weekly"],
            ["3/7 Beach Rd, Cottesloe WA 6011", "Ann Lee", "1800", "", "", ""],
        ];
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                sheet.Cell(r + 3, c + 1).Value = rows[r][c];
        using var stream = new MemoryStream();
        wb.SaveAs(stream);
        return File("Tenant bonds 2025-03-31.xlsx", stream.ToArray());
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
