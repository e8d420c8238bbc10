using System.Globalization;
using System.Text;
using LanviVan.Core.Jobs;

namespace LanviVan.Core.Tests;

public sealed class JobsTests : TempFolderTest
{
    private static readonly DateOnly Today = new(2026, 3, 3);
    private static readonly DateTimeOffset Now = new(2026, 3, 3, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The culture found at construction is kept so that Dispose can restore it for other tests.
    /// </summary>
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;

    public JobsTests() => CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");

    public override void Dispose()
    {
        CultureInfo.CurrentCulture = _culture;
        base.Dispose();
    }

    /// <summary>
    /// Access restriction is turned off, and the open-job file sits outside the job folder. With no
    /// protector given, jobs are saved under the "test-plain" scheme.
    /// </summary>
    private JobStore Store(IJobProtector? protector = null) =>
        new(protector ?? new PlainProtector("test-plain"), folder: Path.Combine(Folder, "Jobs"),
            restrictAccess: false, activeFile: Path.Combine(Folder, "active.json"));

    /// <summary>
    /// The customer name contains markup so that the report tests can check it is encoded.
    /// </summary>
    private static JobRecord NewJob(string number = "20260303-01") => new()
    {
        Number = number,
        CreatedAt = Now,
        Customer = { Name = "Ana <b>Ruiz</b>", Phone = "555 0100" },
        Device = { Maker = "Dell", Model = "Latitude 5420" },
        ReportedProblem = "Slow start",
        Consent = { WorkOnComputer = true, RecordedAt = Now },
    };

    /// <summary>
    /// Every estimate uses USD and a 10% tax, so a line total of 50 comes to 55.
    /// </summary>
    private static JobEstimate Estimate(params (string Text, decimal Qty, decimal Price)[] lines)
    {
        var estimate = JobBillingRules.NewEstimate(new ShopProfile { CurrencyCode = "USD", TaxRatePercent = 10m }, Today);
        foreach (var (text, qty, price) in lines)
        {
            estimate.Lines.Add(new BillingLine { Description = text, Quantity = qty, UnitPrice = price });
        }
        return estimate;
    }

    [Fact]
    public void JobSavesLoadsAndTracksTheOpenJobThroughTheStore()
    {
        var store = Store();
        var job = NewJob();
        job.Status = JobStatus.WaitingOnCustomer;
        job.Notes.Add(new JobNote { When = Now, Text = "Backed up photos", IncludeInReport = true });
        job.Estimate = Estimate(("Tune-up", 1m, 50m));

        Assert.True(store.Save(job));
        store.SetActive(job.Id);

        // Enum values are stored by name, so renumbering an enum cannot change a saved job.
        var body = Encoding.UTF8.GetString(JobFile.Unpack(File.ReadAllBytes(store.PathFor(job.Id)), store.Protector));
        // The body is unpacked with the store's own protector before its JSON is read.
        Assert.Contains("\"Status\":\"WaitingOnCustomer\"", body);
        Assert.Contains("\"Kind\":\"Service\"", body);

        var loaded = store.Load(job.Id)!;
        Assert.Equal("Job 20260303-01", loaded.Title);
        Assert.Equal("Ana <b>Ruiz</b>", loaded.Customer.Name);
        // 50 plus 10% tax is 55.
        Assert.Equal(55m, loaded.Estimate!.Totals.Total);
        Assert.Equal(job.Id, store.ActiveJobId);

        Assert.True(store.Delete(loaded));
        // Deleting the open job also clears the record of which job is open.
        Assert.Null(store.ActiveJobId);
        Assert.Empty(store.LoadAll().Jobs);
    }

    [Fact]
    public void JobsLockedWithAnotherKeyOrFromANewerVersionAreNeverReadOrOverwritten()
    {
        // A job saved under another scheme stands for one locked with a different key.
        var other = Store(new PlainProtector("other-key"));
        Assert.True(other.Save(NewJob("A-1")));
        var store = Store();
        Assert.True(store.Save(NewJob("A-2")));

        var all = store.LoadAll();
        Assert.Equal("A-2", Assert.Single(all.Jobs).Number);
        // The foreign job is counted as unreadable instead of being listed or raising an error.
        Assert.Equal(1, all.Unreadable);

        var newer = NewJob("A-3");
        newer.Version = JobRecord.CurrentVersion + 1;
        // A job from a newer version is refused before anything is written.
        Assert.False(store.Save(newer));
        Assert.False(File.Exists(store.PathFor(newer.Id)));
    }

    [Fact]
    public void IntakeAsksForANumberNoOtherJobHasANameAndConsent()
    {
        var existing = NewJob("20260303-01");
        // The next number is -02. It is not in the list, even though -03, which carries a leading
        // space, is.
        Assert.Equal("20260303-02", JobNumbers.Next(["20260303-01", " 20260303-03"], Now));
        Assert.Empty(JobIntake.Problems(NewJob("20260303-02"), [existing]));

        var draft = new JobRecord { Number = "20260303-01" };
        // This draft repeats an existing number and has no customer name or consent, which gives
        // three problems with the clash listed first.
        var problems = JobIntake.Problems(draft, [existing]);

        Assert.Equal(3, problems.Count);
        Assert.Contains("already a job", problems[0]);
        // A job's own number is not a clash with itself.
        Assert.Null(JobNumbers.Problem(existing.Number, [existing], existing.Id));
    }

    [Fact]
    public void RunsAndChecksAttachToTheJobAndItsSummaryReadsInOrder()
    {
        var job = NewJob();
        var entry = new LanviVan.Core.History.HistoryEntry
        {
            Id = "h2", When = Now.AddHours(2), Kind = LanviVan.Core.History.HistoryKind.Undo,
            ModuleId = "temp-cleanup", Title = "Clean temporary files", Summary = "Put back 3 files",
        };
        // An Undo history entry turns into a run of kind Undo.
        job.Runs.Add(JobRuns.From(entry, ["Restored C:\\Temp\\a.tmp"]));
        job.Runs.Add(new JobRun { When = Now.AddHours(1), Title = "Tune Up", Summary = "Done", Succeeded = false });
        Assert.True(JobRuns.AddCheck(job, "health-check", "Health Check", Now));
        // The check id is matched without regard to case, so adding the same check again is
        // refused.
        Assert.False(JobRuns.AddCheck(job, "HEALTH-CHECK", "Health Check", Now.AddHours(3)));
        job.Notes.Add(new JobNote { When = Now, Text = "Line one\nline two", IncludeInReport = true });

        var summary = JobSummaryText.Build(job);

        Assert.Equal(JobRunKind.Undo, job.Runs[0].Kind);
        Assert.StartsWith("Job 20260303-01 (Open)", summary);
        Assert.Contains("Checked: Health Check" + Environment.NewLine, summary);
        // The summary sorts runs by time: the run at +1h comes before the one at +2h, even though
        // it was added later.
        Assert.True(summary.IndexOf("- Tune Up: Done. Did not finish.", StringComparison.Ordinal)
            < summary.IndexOf("- Put back Clean temporary files: Put back 3 files.", StringComparison.Ordinal));
        // Line breaks in a note become single spaces in the summary.
        Assert.Contains("(in report): Line one line two", summary);
    }

    [Fact]
    public void EstimateBecomesAnInvoiceThatMovesFromSentToPaidToUnpaidToVoid()
    {
        var job = NewJob();
        job.Estimate = Estimate(("Virus removal", 1m, 80m), ("Labor", 1.5m, 40m));
        // The billing rules return null on success and a message when they refuse.
        Assert.Null(JobBillingRules.Approve(job.Estimate, "Ana", Today));
        // 80 plus 1.5 × 40 is 140, and 10% tax makes 154.00.
        Assert.Equal(new JobBillingSummary("Estimate, approved", "$154.00", "Good"), JobBillingRules.Summary(job, Today));

        Assert.Null(JobBillingRules.InvoiceProblem(job));
        var invoice = JobBillingRules.ToInvoice(job.Estimate, "INV-0001", Today, new ShopProfile { PaymentDueDays = 14 });
        job.Invoices.Add(invoice);
        Assert.Same(invoice, job.CurrentInvoice);
        // While an invoice is current, a second one is refused.
        Assert.NotNull(JobBillingRules.InvoiceProblem(job));

        Assert.Null(JobBillingRules.MarkSent(invoice, Today));
        // The invoice is due 14 days after today, so on day 15 it is overdue and the tone is
        // Warning.
        Assert.Equal("Warning", JobBillingRules.Summary(job, Today.AddDays(15)).Tone);
        Assert.Null(JobBillingRules.MarkPaid(invoice, PaymentMethod.Card, null, Today));
        Assert.Equal("Invoice INV-0001, paid", JobBillingRules.Summary(job, Today).Label);
        Assert.Null(JobBillingRules.MarkUnpaid(invoice));
        // Marking a paid invoice unpaid puts it back to Sent.
        Assert.Equal(InvoiceStatus.Sent, invoice.Status);
        Assert.Null(JobBillingRules.Void(invoice, "Wrong customer", Today));

        // A void invoice is no longer current, so a new invoice can be made.
        Assert.Null(job.CurrentInvoice);
        Assert.Equal("Invoice INV-0001, void", JobBillingRules.Summary(job, Today).Label);
        Assert.Null(JobBillingRules.InvoiceProblem(job));
    }

    [Theory]
    [InlineData(-1, "Other", "cash", "Prices cannot be below zero.")]
    [InlineData(10, "Other", "  ", "Say how the customer paid, such as Bank transfer.")]
    [InlineData(10, "Other", "card 4111 1111 1111 1111", "Do not type card or account numbers. Write only how they paid, such as Bank transfer.")]
    [InlineData(10, "Cash", null, null)]
    public void PaymentIsRefusedForABadPriceOrAMissingOrUnsafeNote(decimal price, string method, string? note, string? expected)
    {
        // An empty ShopProfile is enough, because only the price and the payment note are being
        // tested here.
        var invoice = JobBillingRules.ToInvoice(Estimate(("Repair", 1m, price)), "INV-0002", Today, new ShopProfile());

        Assert.Equal(expected, JobBillingRules.MarkPaid(invoice, Enum.Parse<PaymentMethod>(method), note, Today));
    }

    [Fact]
    public void InvoiceNumbersSkipNumbersAlreadyUsedAndTheCounterMovesOn()
    {
        // 0001 is already used (its case differs) and 0002 is too, so 0003 is assigned and the
        // counter moves to 4. The empty string is ignored.
        Assert.Equal(("INV-0003", 4), InvoiceNumbers.Assign("INV-", 1, ["inv-0001", "INV-0002", ""]));

        var shop = new ShopProfileStore(folder: Path.Combine(Folder, "Shop"));
        Assert.True(shop.Save(new ShopProfile { InvoicePrefix = "B/", NextInvoiceNumber = 7 }));

        // The counter is 7, but B/0007 is taken, so B/0008 is given out and the saved counter
        // becomes 9.
        Assert.Equal("B/0008", shop.TakeInvoiceNumber(["B/0007"]));
        Assert.Equal("B/0009", shop.TakeInvoiceNumber([]));
        // Each number taken is saved straight away, so a fresh Load sees 10.
        Assert.Equal(10, shop.Load().NextInvoiceNumber);
    }

    [Theory]
    [InlineData("INV-", true)]
    [InlineData("", true)]
    [InlineData("IN V", false)]
    [InlineData("A-VERY-LONG-PREFIX-OVER-20", false)]
    public void InvoicePrefixKeepsToCharactersThatSurviveExport(string prefix, bool ok)
    {
        // An empty prefix is allowed. A space or an overly long prefix is not.
        Assert.Equal(ok, InvoiceNumbers.PrefixProblem(prefix) is null);
    }

    [Theory]
    [InlineData("12.50", "USD", "12.5")]
    [InlineData("$1,200", "USD", "1200")]
    [InlineData("12.505", "USD", null)]
    [InlineData("-3", "USD", null)]
    [InlineData("1500.5", "JPY", null)]
    [InlineData("abc", "USD", null)]
    public void TypedAmountsAreReadInTheCurrencysOwnDecimals(string text, string currency, string? expected)
    {
        // The currency code sets how many decimals are allowed: two for USD and none for JPY. A
        // currency symbol and group separators are accepted.
        var ok = BillingInput.TryParseAmount(text, CultureInfo.GetCultureInfo("en-US"), out var amount, currency);
        Assert.Equal(expected is not null, ok);
        // When parsing fails, the amount is set to zero.
        Assert.Equal(expected is null ? 0m : decimal.Parse(expected, CultureInfo.InvariantCulture), amount);
    }

    [Theory]
    [InlineData("8.25%", true)]
    [InlineData("101", false)]
    public void TaxRatesAreFromZeroToAHundredPercent(string text, bool ok)
    {
        Assert.Equal(ok, BillingInput.TryParsePercent(text, CultureInfo.GetCultureInfo("en-US"), out _));
        // A quantity of zero is refused.
        Assert.False(BillingInput.TryParseQuantity("0", CultureInfo.GetCultureInfo("en-US"), out _));
    }

    [Fact]
    public void CustomerReportShowsSharedNotesEncodedAndTheAmountDueWhenAsked()
    {
        var job = NewJob();
        job.Notes.Add(new JobNote { When = Now, Text = "Replaced the fan", IncludeInReport = true });
        job.Notes.Add(new JobNote { When = Now, Text = "Customer was rude", IncludeInReport = false });
        job.Estimate = Estimate(("Fan", 1m, 20m));
        job.Invoices.Add(JobBillingRules.ToInvoice(job.Estimate, "INV-0009", Today, new ShopProfile { PaymentDueDays = 7 }));

        // The shop name contains an ampersand so that its encoding can be checked.
        var html = CustomerReport.Render(job, new ShopProfile { Name = "Fix & Go" }, null,
            new CustomerReportOptions(IncludeAmountDue: true), Now, "1.2.3");

        Assert.Contains("Ana &lt;b&gt;Ruiz&lt;/b&gt;", html);
        Assert.Contains("Fix &amp; Go", html);
        Assert.Contains("Replaced the fan", html);
        Assert.DoesNotContain("rude", html);
        // 20 plus 10% tax is 22.00. It is due 7 days after March 3, which is Tuesday, March 10,
        // 2026.
        Assert.Contains("Invoice INV-0009: $22.00, due by Tuesday, March 10, 2026.", html);
        // Without IncludeAmountDue, the amount-due section is left out.
        Assert.DoesNotContain("Amount due", CustomerReport.Render(job, new ShopProfile(), null, new CustomerReportOptions(), Now, "1"));
    }

    [Fact]
    public void BillingPagesShowTheLinesTotalsAndWhatBecameOfTheInvoice()
    {
        var job = NewJob();
        job.Estimate = Estimate(("Tune-up", 2m, 30m));
        job.Estimate.Discount = new BillingDiscount { Kind = DiscountKind.Percent, Value = 10m };
        var shop = new ShopProfile { Name = "Shop", TaxIdLine = "VAT 123" };

        var estimate = JobBillingReport.RenderEstimate(job, shop, null, Now, "1.0.0");
        Assert.Contains("Not approved yet.", estimate);
        Assert.Contains("Discount (10%)", estimate);
        // 2 × 30 is 60. Less 10% that is 54, and 10% tax makes 59.40.
        Assert.Contains("$59.40", estimate);

        var invoice = JobBillingRules.ToInvoice(job.Estimate, "INV-0004", Today, shop);
        JobBillingRules.MarkPaid(invoice, PaymentMethod.Cash, null, Today);
        Assert.Contains("by Cash. Thank you.", JobBillingReport.RenderInvoice(job, invoice, shop, null, Now, "1.0.0"));

        JobBillingRules.Void(invoice, "Duplicate", Today);
        var voided = JobBillingReport.RenderInvoice(job, invoice, shop, null, Now, "1.0.0");
        // A void invoice shows its reason instead of an amount due.
        Assert.Contains("Nothing is owed on this invoice. Duplicate", voided);
        Assert.DoesNotContain("Amount due", voided);
        Assert.Contains("VAT 123", voided);
    }

    [Fact]
    public void InvoiceExportListsNumberedInvoicesInRangeAndDefusesFormulas()
    {
        var job = NewJob();
        job.Customer.Name = "=HYPERLINK(\"x\")";
        job.Estimate = Estimate(("Repair", 1m, 100m));
        job.Invoices.Add(JobBillingRules.ToInvoice(job.Estimate, "INV-0001", Today, new ShopProfile()));
        job.Invoices.Add(JobBillingRules.ToInvoice(job.Estimate, "", Today, new ShopProfile()));
        job.Invoices.Add(JobBillingRules.ToInvoice(job.Estimate, "INV-0002", Today.AddMonths(1), new ShopProfile()));

        // The bounds are given later date first, and today's invoice is still included. The
        // unnumbered invoice and the one a month later are not.
        var rows = InvoiceExport.InRange([job], Today.AddDays(1), Today.AddDays(-1));
        var lines = InvoiceExport.Csv(rows).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(2, lines.Length);
        // The line after the header has this order: number, date, job, customer, subtotal,
        // discount, tax, total, currency, status, and an empty last field. The customer field gets
        // a leading apostrophe, and its quotes are doubled.
        Assert.Equal("INV-0001,2026-03-03,20260303-01,\"'=HYPERLINK(\"\"x\"\")\",100.00,0.00,10.00,110.00,USD,Draft,", lines[1]);
    }

    [Fact]
    public void PriceListRefusesABadPriceAndKeepsTheLastGoodList()
    {
        var store = new PriceListStore(folder: Path.Combine(Folder, "Shop"));
        Assert.True(store.Save([new PriceItem { Name = " Diagnostic ", DefaultPrice = 25m, Kind = BillingItemKind.Labor }]));

        // A negative price is refused, and the list saved before it stays.
        Assert.False(store.Save([new PriceItem { Name = "Bad", DefaultPrice = -1m }]));

        var item = Assert.Single(store.Load());
        // The name is stored trimmed.
        Assert.Equal(("Diagnostic", 25m, BillingItemKind.Labor), (item.Name, item.DefaultPrice, item.Kind));
    }

    [Fact]
    public void ShopLogoIsImportedOnlyWhenTheBytesAreAnImage()
    {
        var shop = new ShopProfileStore(folder: Path.Combine(Folder, "Shop"));
        var fake = Path.Combine(Folder, "logo.png");
        // A .png name alone is not enough: the file's bytes are checked.
        File.WriteAllText(fake, "not an image");
        Assert.False(shop.ImportLogo(fake).Succeeded);

        // These bytes start with the PNG signature, followed by two extra bytes.
        File.WriteAllBytes(fake, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2]);
        var imported = shop.ImportLogo(fake);
        Assert.True(imported.Succeeded);
        Assert.StartsWith("data:image/png;base64,",
            ShopLogo.DataUri(shop.LogoPath(new ShopProfile { LogoFile = imported.FileName })));
    }

    /// <summary>Stands in for the machine key on a PC that has none: the body as it is, under a given scheme.</summary>
    private sealed class PlainProtector(string scheme) : IJobProtector
    {
        /// <summary>
        /// The scheme is the only difference between two of these protectors. A job saved under one
        /// scheme cannot be read by a store using another.
        /// </summary>
        public string Scheme => scheme;

        public byte[] Protect(byte[] plain) => plain;

        public byte[] Unprotect(byte[] protectedData) => protectedData;
    }
}
