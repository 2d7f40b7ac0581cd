/*
 * Positional record with value equality, grouping sale, cost, profit, margin percentage and count.
 */
namespace FenteRia.Services;

public sealed record ProfitResult(decimal Sale, decimal Cost, decimal Profit, decimal MarginPct, int Count);
