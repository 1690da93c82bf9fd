/*
 * Runs the manager and clock reports against close-outs, paid-outs and clock rows seeded in the
 * shared Firebird store, and checks their totals and their PDFs. April covers the first two of the
 * three seeded days, so rows on the third day test the range bound. Metric pulls one total by key.
 * PDFs are checked only by their %PDF header and, for the manager report, the file name.
 */
using System.Text;

namespace OblaRo.ProductEdge.Tests;

/// <summary>
/// Manager and clock reports over close-outs, paid-outs and clock times the tests write on
/// April 1-3, 2094 (keys 9401+).
/// </summary>
public sealed class ReportTests
{
    /// <summary>
    /// Both bounds are included: rows on either date count, rows on the following day do not.
    /// </summary>
    private static readonly FirebirdManagerReportCriteria April = new(new DateOnly(2094, 4, 1), new DateOnly(2094, 4, 2));

    [Fact]
    public async Task GrossSalesTotalsTheCloseOutsAndPaidOutsOfTheRange()
    {
        // Close-out inserts have no key to match, so the three seeded days are cleared first to
        // keep reruns from adding rows.
        await TestStore.ExecuteAsync("DELETE FROM CLOSE_OUT WHERE XDATE BETWEEN '2094-04-01' AND '2094-04-03'");
        const string closeOut = "INSERT INTO CLOSE_OUT (XDATE,CASHIER,STATION,Q_SALE,Q_CASH,T_CASH,Q_CREDIT,T_CREDIT,Q_DEBIT,T_DEBIT,QDCASHBACK,TDCASHBACK,TAX1,T_SALE) VALUES ";
        await TestStore.ExecuteAsync(closeOut + "('2094-04-01',9401,94,3,2,50,1,30,0,0,0,0,5,80)");
        await TestStore.ExecuteAsync(closeOut + "('2094-04-02',9402,95,2,2,20,0,0,1,10,1,5,0,25)");
        await TestStore.ExecuteAsync(closeOut + "('2094-04-03',9402,95,9,9,1000,0,0,0,0,0,0,0,1000)");
        const string paidOuts = "UPDATE OR INSERT INTO PAIDOUT (ID,DESCRIP,AMOUNT,XDATE,CASH,VCHECK) VALUES ";
        await TestStore.ExecuteAsync(paidOuts + "(9401,'T4 ICE',12,'2094-04-02',12,0) MATCHING (ID)");
        await TestStore.ExecuteAsync(paidOuts + "(9402,'T4 RENT',7,'2094-04-01',0,7) MATCHING (ID)");
        var (profiles, options, organization, store) = await DocumentTests.ProfileAsync();
        var service = new FirebirdManagerReportService(profiles, new FirebirdCompanyService(profiles, options),
            new FirebirdStoreSetupService(profiles, options), new FirebirdPurchaseService(profiles), options);
        var report = await service.ReadAsync(organization, store, "gross-sales", April, CancellationToken.None);

        // Tenders 50 + 30 + 20 + 10 less 5 cash back; the April 3 close-out is outside the range.
        Assert.Equal(2, report.SourceRecordCount);
        // Sales of 5 is the Q_SALE sum, 3 + 2, of the two close-outs in range.
        Assert.Equal(5m, Convert.ToDecimal(Metric(report, "sales")));
        Assert.Equal(105m, Metric(report, "gross"));
        Assert.Equal(100m, Metric(report, "net"));
        // Cash 70 less the 12 paid out in cash; the check paid-out does not reduce the deposit.
        Assert.Equal(58m, Metric(report, "deposit"));
        var paidOut = report.Sections.Single(section => section.Key == "expense").Lines[^1];
        // The last expense line totals both paid-outs, 12 + 7 = 19, whether paid in cash or by
        // check.
        Assert.Equal(((decimal?)2, 19m), (paidOut.Count, paidOut.Amount));

        var pdf = await service.CreatePdfAsync(organization, store, "gross-sales", April, CancellationToken.None);
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf.Content, 0, 4));
        // The file name joins the report key and both range bounds as yyyyMMdd.
        Assert.Equal("OblaRo-gross-sales-20940401-20940402.pdf", pdf.FileName);
        // The cashier report keeps only that cashier's close-outs.
        var cashier = await service.ReadAsync(organization, store, "cashier-sales", April with { CashierId = 9402 }, CancellationToken.None);
        // For cashier 9402 only one close-out falls in range; its gross is 20 + 10 less 5 cash
        // back, which is 25.
        Assert.Equal((1, 25m), (Convert.ToInt32(Metric(cashier, "zout")), (decimal)Metric(cashier, "gross")!));
    }

    private static object? Metric(FirebirdManagerReport report, string key) =>
        report.Totals.Single(metric => metric.Key == key).Value;

    [Fact]
    public async Task ClockReportPaysOvertimeAboveFortyHoursOfTheRange()
    {
        // OVERTIME holds the overtime hourly rate, 18.75 against the regular 12.50.
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO EMPLOYEE (ID,DESCRIP,HOURRATE,OVERTIME,SALARY) VALUES (9401,'T4 CLERK',12.5,18.75,0) MATCHING (ID)");
        const string clock = "UPDATE OR INSERT INTO CLOCKTIME (ID,EMPLOYEE,NAME,DATEIN,TIMEIN,DATEOUT,TIMEOUT,HOURS,MINUTES,SECONDS) VALUES ";
        // HOURS carries the shift length: 06:00 to 07:00 the next day is 25 hours, and the second
        // shift adds 20.
        await TestStore.ExecuteAsync(clock + "(9401,9401,'T4 CLERK','2094-04-01','06:00','2094-04-02','07:00',25,0,0) MATCHING (ID)");
        await TestStore.ExecuteAsync(clock + "(9402,9401,'T4 CLERK','2094-04-02','00:00','2094-04-02','20:00',20,0,0) MATCHING (ID)");
        await TestStore.ExecuteAsync(clock + "(9403,9401,'T4 CLERK','2094-04-02','09:00','2094-04-03','09:00',24,0,0) MATCHING (ID)");
        var (profiles, options, organization, store) = await DocumentTests.ProfileAsync();
        var printers = new WindowsPrinterService();
        var service = new FirebirdClockReportService(profiles, new FirebirdStoreSetupService(profiles, options),
            new FirebirdCompanyService(profiles, options), printers, new WindowsClockReportPrinter(printers), options);

        // 45 hours inside April 1-2 (the shift ending April 3 is out): 40 at 12.50 and 5 at 18.75.
        var clerk = (await service.ReadAsync(organization, store, April.DateFrom, April.DateTo)).Employees.Single(employee => employee.EmployeeId == 9401);
        // Hours print as hhh:mm:ss; 40 × 12.50 = 500 and 5 × 18.75 = 93.75, for a total of 593.75.
        Assert.Equal(("045:00:00", 500m, 93.75m, 593.75m), (clerk.TotalHours, clerk.RegularPay, clerk.OvertimePay, clerk.TotalPay));
        var pdf = await service.CreatePdfAsync(organization, store, April.DateFrom, April.DateTo);
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf.Content, 0, 4));
    }
}
