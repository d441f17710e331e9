/*
 * Reads an Azure cost-details CSV, matches its headers to azure_dailyusage columns, parses each
 * row into typed values, and groups the rows into one DataTable per subscription and billing
 * month, each of which then replaces that month through the staging repository. ProcessAsync,
 * called separately, has the repository work out daily usage from the stored rows and then runs
 * the ConnectorAzure pipe through the pipe service, reporting its status and first failed step.
 * The two methods share no state and meet only through the repository.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Application.Common.Helper;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Logging;
using Service.Services.Csv;

namespace Service.Services;

/// <summary>
/// Loads an Azure usage (cost details) CSV into azure_dailyusage, one subscription billing month
/// at a time, then works the daily usage out and runs the single active ConnectorAzure pipe.
/// </summary>
public sealed class AzureUsageImportService : IAzureUsageImportService
{
    /// <summary>
    /// The pipe type ProcessAsync lists and, when exactly one active pipe has it, runs.
    /// </summary>
    private const string PipeType = "ConnectorAzure";

    /// <summary>azure_dailyusage columns and the export headers that fill them, in preference order.</summary>
    private static readonly (string Column, Type Type, string[] Headers)[] Columns =
    {
        ("subscriptionid", typeof(string), new[] { "SubscriptionId", "SubscriptionGuid" }),
        ("subscriptionname", typeof(string), new[] { "SubscriptionName" }),
        ("billingperiodstartdate", typeof(DateTime), new[] { "BillingPeriodStartDate" }),
        ("date", typeof(DateTime), new[] { "Date", "UsageDate", "UsageDateTime" }),
        ("resourceid", typeof(string), new[] { "ResourceId", "InstanceId", "InstanceName" }),
        ("resourcegroup", typeof(string), new[] { "ResourceGroup", "ResourceGroupName" }),
        ("resourcelocation", typeof(string), new[] { "ResourceLocation", "Location" }),
        ("metercategory", typeof(string), new[] { "MeterCategory" }),
        ("metersubcategory", typeof(string), new[] { "MeterSubCategory" }),
        ("metername", typeof(string), new[] { "MeterName" }),
        ("quantity", typeof(double), new[] { "Quantity", "UsageQuantity" }),
        ("unitprice", typeof(double), new[] { "UnitPrice", "EffectivePrice" }),
        ("cost", typeof(double), new[] { "CostInBillingCurrency", "Cost", "PreTaxCost", "CostInUsd" }),
    };

    private readonly IM365StagingRepository _repo;
    private readonly IPipeService _pipes;
    private readonly ILogger<AzureUsageImportService> _log;

    public AzureUsageImportService(IM365StagingRepository repo, IPipeService pipes, ILogger<AzureUsageImportService> log)
    {
        _repo = repo;
        _pipes = pipes;
        _log = log;
    }

    /// <summary>
    /// A row without a subscription id or a readable date is skipped. A missing billing period
    /// start is the first day of the row's month.
    /// </summary>
    public async Task<AzureUsageImportResultDto> LoadAsync(Stream file, string fileName, CancellationToken ct = default)
    {
        // Byte order marks are detected and stripped, so a BOM does not end up inside the first
        // header name.
        using var reader = new StreamReader(file, Encoding.UTF8, true);
        using var records = CsvReader.ReadRecords(reader, ',').GetEnumerator();
        // An empty file, or a first record whose cells are all blank, is rejected as having no
        // header.
        if (!records.MoveNext() || records.Current.All(string.IsNullOrWhiteSpace))
            throw new InvalidOperationException("The Azure usage file has no header row.");

        // Header cells and candidate names both pass through ColumnMatcher.Normalise before being
        // compared.
        var header = records.Current.Select(ColumnMatcher.Normalise).ToList();
        // For each column, the index of the first of its candidate headers present in the file,
        // else -1; a file with Cost and PreTaxCost but no CostInBillingCurrency maps cost to Cost,
        // since it comes earlier in the list.
        var at = Columns.Select(c => c.Headers.Select(h => header.IndexOf(ColumnMatcher.Normalise(h))).FirstOrDefault(i => i >= 0, -1)).ToArray();
        var iSub = Array.FindIndex(Columns, c => c.Column == "subscriptionid");
        var iDate = Array.FindIndex(Columns, c => c.Column == "date");
        var iStart = Array.FindIndex(Columns, c => c.Column == "billingperiodstartdate");
        var iCost = Array.FindIndex(Columns, c => c.Column == "cost");
        // Subscription, date and cost must be present; every other column may be missing and is
        // then null in every row.
        if (at[iSub] < 0 || at[iDate] < 0 || at[iCost] < 0)
            throw new InvalidOperationException(
                "The Azure usage file doesn't have the expected columns — it needs SubscriptionId, Date and a cost column (CostInBillingCurrency or Cost).");

        var months = new Dictionary<(string Sub, DateTime Start), DataTable>();
        var result = new AzureUsageImportResultDto();
        while (records.MoveNext())
        {
            var cells = records.Current;
            var values = new object[Columns.Length];
            for (var i = 0; i < Columns.Length; i++)
                values[i] = Parse(at[i] >= 0 && at[i] < cells.Length ? cells[at[i]].Trim() : "", Columns[i].Type);
            // Parse returns DBNull for a blank or unreadable cell, so such a subscription or date
            // fails the pattern and the row is counted as skipped; a kept row may still have a
            // null cost.
            if (values[iSub] is not string sub || values[iDate] is not DateTime day)
            {
                result.Skipped++;
                continue;
            }
            // A row dated the 17th of a month with no billing start is filed under the 1st of that
            // month.
            var start = values[iStart] as DateTime? ?? new DateTime(day.Year, day.Month, 1);
            // Written back so the stored row and its grouping key agree.
            values[iStart] = start;
            // The key compares subscription ids with case, so ids differing only in case form
            // separate groups.
            if (!months.TryGetValue((sub, start), out var table))
            {
                months[(sub, start)] = table = new DataTable();
                foreach (var c in Columns) table.Columns.Add(c.Column, c.Type);
            }
            // The values line up with the table's columns because both are built from Columns in
            // the same order.
            table.Rows.Add(values);
            result.Rows++;
        }

        // Months are replaced one call at a time, so if one throws, the months before it are
        // already written and the rest are not.
        foreach (var ((sub, start), table) in months)
        {
            await _repo.ReplaceDailyUsageMonthAsync(sub, start, table, ct);
            // Each label is the subscription id followed by the billing start's year and month.
            result.Months.Add($"{sub} {start:yyyy-MM}");
        }
        _log.LogInformation("Azure usage file {File}: {Rows} row(s) in {Months} subscription month(s), {Skipped} skipped.",
            fileName, result.Rows, result.Months.Count, result.Skipped);
        return result;
    }

    /// <summary>No pipe runs unless exactly one ConnectorAzure pipe exists and it is active.</summary>
    public async Task<AzureUsageProcessResultDto> ProcessAsync(Action<Guid> onPipeRun, CancellationToken ct = default)
    {
        // Runs before the pipe check, so daily usage is worked out even when no pipe runs.
        await _repo.ProcessAzureDailyUsageAsync(ct);

        var pipes = await _pipes.ListPipesByTypeAsync(PipeType, ct);
        // No pipes, several pipes, or a single inactive one all leave pipe null.
        var pipe = pipes.Count == 1 && pipes[0].Active ? pipes[0] : null;
        if (pipe is null)
        {
            _log.LogWarning("Azure usage: {Type} pipe not run ({Count} candidate(s); exactly one active expected).", PipeType, pipes.Count);
            return new AzureUsageProcessResultDto();
        }

        var run = await _pipes.RunPipeNowAsync(pipe.PipeId, "azure", ct);
        // With no run the result is empty and the callback is not called.
        if (run is null) return new AzureUsageProcessResultDto();
        onPipeRun(run.RunId);
        // Compares with false, so only steps marked failed count, and only the first is reported;
        // position 3, label Export and error timeout give "step 3 (Export): timeout", while no
        // label and no error give "step 3".
        var failed = run.Steps.FirstOrDefault(s => s.Success == false);
        return new AzureUsageProcessResultDto
        {
            PipeStatus = run.Status,
            PipeName = run.PipeName,
            FailedStep = failed is null ? null
                : $"step {failed.Position}{(string.IsNullOrWhiteSpace(failed.TargetLabel) ? "" : $" ({failed.TargetLabel})")}"
                  + (string.IsNullOrWhiteSpace(failed.Error) ? "" : $": {failed.Error}"),
        };
    }

    /// <summary>Blank, or a value the column's type can't read, is null.</summary>
    private static object Parse(string v, Type type)
    {
        // A blank cell is stored as DBNull, that is, a null column.
        if (v.Length == 0) return DBNull.Value;
        if (type == typeof(DateTime))
            return DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : DBNull.Value;
        if (type == typeof(double))
            return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : DBNull.Value;
        return v;
    }
}
