/*
 * Reads and updates a shopfront's Access stock database over OleDb, and most calls resolve the
 * recent.mdb path and password from AppConfig. Sync pages come from a cursor query or a
 * change-detection query and are mapped with cached column ordinals. They then pass through a
 * fixed chain of enrichers that add sale history, pricing rules, package totals, ex/inc and grade
 * prices, promotions, serials and order quantities to the same StockItem objects. Package
 * detection must run before the price, grade and promotion steps, which read IsPackage and the
 * package totals. Serial commits, stock updates and stocktakes run inside transactions.
 * DatabaseBusyException passes through; other errors are logged and then either rethrown or
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Threading;
using Brimevan.Rm.MobileHub.Service.Model;

namespace Brimevan.Rm.MobileHub.Service.Helpers
{
    /// <summary>
    /// Static helper with no fields of its own. Every private helper takes the open connection (and
    /// a transaction, where it writes), so one public call can chain many queries over a single
    /// connection.
    /// </summary>
    public static class StockDbHelper
    {
        /// <summary>
        /// Truncates a price to 3 decimals when its fourth decimal digit is zero;
        /// other values pass through untouched.
        /// </summary>
        private static double CleanCurrencyPrecision(double value)
        {
            // Worked example: 12.345 gives Math.Abs(12.345) * 10000 = 123450, and 123450 % 10 = 0,
            // so the value is cut to three decimals. 12.3456 gives 123456 with digit 6, so it is
            // returned unchanged. The digit test uses the absolute value, so negative prices
            // follow the same rule.
            int fourthDecimal = (int)(Math.Abs(value) * 10000) % 10;
            if (fourthDecimal == 0)
                return Math.Truncate(value * 1000) / 1000;
            return value;
        }

        /// <summary>
        /// The shopfront is matched by exact, case-sensitive string equality on Id. An unknown
        /// shopfront or a blank FolderPath throws InvalidOperationException before any file check,
        /// and callers then test File.Exists on the returned path themselves.
        /// </summary>
        private static string GetDbPath(string shopfrontId)
        {
            var shopfront = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
            if (shopfront == null || string.IsNullOrWhiteSpace(shopfront.FolderPath))
            {
                throw new InvalidOperationException($"Shopfront '{shopfrontId}' not found in appsettings.json");
            }
            // Always the recent.mdb in the shopfront folder; only GetLastSoldPrice also reads the
            // archive.mdb that sits next to it.
            return Path.Combine(shopfront.FolderPath, "recent.mdb");
        }

        /// <summary>Returns the database password configured for the shopfront, or null if none is configured.</summary>
        private static string GetDbPassword(string shopfrontId)
        {
            // Same Id lookup as GetDbPath, but it never throws: an unknown shopfront simply yields
            // null, which is passed on as the password argument.
            var shopfront = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
            return shopfront?.DatabasePassword;
        }

        /// <summary>Returns a connection string that includes the database password when one is configured.</summary>
        private static string GetConnectionString(string mdbPath, string? password = null)
        {
            // Direct (non-pooled) connections in this class take their string from here, while
            // pooled ones go through OleDbConnectionManager.OpenConnection with the same path and
            // password pair.
            return OleDbConnectionManager.GetConnectionString(mdbPath, password);
        }

        // ---------------------------------------------------------------
        //  Helpers: Pricing rules, Last Sale, Package components
        // ---------------------------------------------------------------

        /// <summary>
        /// Gets the oldest audit date from sales transactions to use as a baseline for items never sold.
        /// </summary>
        private static DateTime? GetOldestSaleDate(OleDbConnection conn)
        {
            try
            {
                // A single minimum over every SA row in Audit, not per item. It marks how far back
                // the database's sales history reaches, and EnrichStockItemsWithLastSaleDate uses
                // it to phrase the text for items with no sale.
                const string sql = "SELECT MIN(audit_date) FROM Audit WHERE tran_type = 'SA'";
                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 30;

                var result = cmd.ExecuteScalar();
                // MIN over no rows returns one DBNull value, which becomes null here, the same as
                // a failed query.
                return result == null || result == DBNull.Value ? null : Convert.ToDateTime(result);
            }
            catch
            {
                // Any failure, such as a missing Audit table, degrades to null, so unsold items
                // read 'Never sold' instead of failing the whole page.
                return null;
            }
        }

        /// <summary>
        /// Enriches StockItems with their pricing rules from Pricing_Stock table.
        /// </summary>
        private static void EnrichStockItemsWithPricingRules(OleDbConnection conn, List<StockItem> items, CancellationToken cancellationToken)
        {
            // An empty page returns before any query runs, so no database work is done for it.
            if (items.Count == 0)
                return;

            // IDs are taken in page order and passed to GetPricingRulesForStocks, which splits
            // them into batches of 500.
            var stockIds = items.Select(x => x.StockId).ToList();
            var pricingRules = GetPricingRulesForStocks(conn, stockIds, cancellationToken);

            foreach (var item in items)
            {
                // The dictionary value is assigned directly, so items sharing a StockId would
                // share one PricingRules instance. An item without a Pricing_Stock row gets a
                // fresh default object, never null.
                if (pricingRules.TryGetValue(item.StockId, out var rules))
                {
                    item.PricingRules = rules;
                }
                else
                {
                    // If doesn't exist, provide a default rule set object
                    item.PricingRules = new PricingRules();
                }
            }
        }

        /// <summary>
        /// Gets pricing rules for multiple stock IDs.
        /// </summary>
        private static Dictionary<int, PricingRules> GetPricingRulesForStocks(
            OleDbConnection conn,
            List<int> stockIds,
            CancellationToken cancellationToken)
        {
            // Keyed by stock_id. Rows with a null or non-positive stock_id are dropped, and if two
            // rows existed for one stock the later one read would overwrite the earlier.
            var result = new Dictionary<int, PricingRules>();
            if (stockIds.Count == 0)
                return result;

            // Process in batches of 500 to avoid too-long SQL statements
            for (int i = 0; i < stockIds.Count; i += 500)
            {
                // Cancellation is checked once per batch, before its query runs; rows inside a
                // batch are read without further checks.
                cancellationToken.ThrowIfCancellationRequested();
                var batch = stockIds.Skip(i).Take(500).ToList();
                // One '?' per ID. OleDb binds parameters by position, so the loop below must add
                // exactly as many parameters, in the same order. For example, 1,200 IDs become
                // batches of 500, 500 and 200.
                var parameters = string.Join(",", batch.Select(_ => "?"));

                var sql = $@"
                SELECT stock_id, DefaultRule, RuleA, RuleB, RuleC, RuleD,
                       DefaultValue, ValueA, ValueB, ValueC, ValueD, date_modified
                FROM Pricing_Stock
                WHERE stock_id IN ({parameters})";

                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 60;
                foreach (var id in batch)
                {
                    cmd.Parameters.Add("?", OleDbType.Integer).Value = id;
                }

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Each nullable column falls back to 0, 0.0 or null, so a partly filled
                    // Pricing_Stock row still produces a complete PricingRules object.
                    int stockId = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                    if (stockId > 0)
                    {
                        result[stockId] = new PricingRules
                        {
                            DefaultRule = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1)),
                            RuleA = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2)),
                            RuleB = reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3)),
                            RuleC = reader.IsDBNull(4) ? 0 : Convert.ToInt32(reader.GetValue(4)),
                            RuleD = reader.IsDBNull(5) ? 0 : Convert.ToInt32(reader.GetValue(5)),
                            DefaultValue = reader.IsDBNull(6) ? 0.0 : Convert.ToDouble(reader.GetValue(6)),
                            ValueA = reader.IsDBNull(7) ? 0.0 : Convert.ToDouble(reader.GetValue(7)),
                            ValueB = reader.IsDBNull(8) ? 0.0 : Convert.ToDouble(reader.GetValue(8)),
                            ValueC = reader.IsDBNull(9) ? 0.0 : Convert.ToDouble(reader.GetValue(9)),
                            ValueD = reader.IsDBNull(10) ? 0.0 : Convert.ToDouble(reader.GetValue(10)),
                            DateModified = reader.IsDBNull(11) ? null : Convert.ToDateTime(reader.GetValue(11))
                        };
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the last sale date for multiple stock IDs.
        /// </summary>
        private static Dictionary<int, DateTime> GetLastSaleDatesForStocks(
            OleDbConnection conn,
            List<int> stockIds,
            CancellationToken cancellationToken)
        {
            // There is no try/catch here, unlike the promotion, serial and order helpers, so a
            // query error propagates to the sync call that requested the page.
            var result = new Dictionary<int, DateTime>();
            if (stockIds.Count == 0)
                return result;

            // Process in batches of 500 to avoid too-long SQL statements
            for (int i = 0; i < stockIds.Count; i += 500)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var batch = stockIds.Skip(i).Take(500).ToList();
                var parameters = string.Join(",", batch.Select(_ => "?"));

                // MAX is taken per stock over SA audit rows only. A stock with no sale produces no
                // row, so it is absent from the dictionary and falls to the fallback text in the
                // caller.
                var sql = $@"
                SELECT stock_id, MAX(audit_date) AS last_sale_date
                FROM Audit
                WHERE tran_type = 'SA' AND stock_id IN ({parameters})
                GROUP BY stock_id";

                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 60;
                foreach (var id in batch)
                {
                    cmd.Parameters.Add("?", OleDbType.Integer).Value = id;
                }

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Columns are read by name, using the alias given in the SQL, rather than by
                    // ordinal.
                    int stockId = Convert.ToInt32(reader["stock_id"]);
                    var lastSaleDate = Convert.ToDateTime(reader["last_sale_date"]);
                    result[stockId] = lastSaleDate;
                }
            }

            return result;
        }

        /// <summary>
        /// Converts a TimeSpan to a human-readable description.
        /// </summary>
        private static string GetTimeAgoDescription(TimeSpan timeAgo)
        {
            // Only whole days count: the int cast discards the fraction of TotalDays, so 29.9 days
            // is treated as 29 and stays in the day branch.
            int totalDays = (int)timeAgo.TotalDays;

            // Under 30 days the result is in days: 0 gives '0 days', 1 gives '1 day' and 17 gives
            // '17 days'.
            if (totalDays < 30)
                return totalDays == 1 ? "1 day" : $"{totalDays} days";

            if (totalDays < 365)
            {
                // Months are fixed 30-day blocks: 45 days gives '1 month', and 364 days gives 12
                // months, shown as '12 months' because the year branch starts at 365.
                int months = totalDays / 30;
                return months == 1 ? "1 month" : $"{months} months";
            }

            // From 365 days on, years are 365-day blocks and the remainder is split again into
            // 30-day months. For example, 400 days gives 1 year with 35 days left, which is 1
            // month, so the text is '1 year and 1 month'.
            int totalYears = totalDays / 365;
            int remainingDays = totalDays % 365;
            int remainingMonths = remainingDays / 30;

            // Leftover days under 30 are dropped. 380 days leaves 15 days, so remainingMonths is 0
            // and the text is only '1 year'; 730 days gives '2 years'.
            if (remainingMonths == 0)
                return totalYears == 1 ? "1 year" : $"{totalYears} years";

            return totalYears == 1
                ? $"1 year and {remainingMonths} month{(remainingMonths > 1 ? "s" : "")}"
                : $"{totalYears} years and {remainingMonths} month{(remainingMonths > 1 ? "s" : "")}";
        }

        /// <summary>
        /// Enriches StockItems with their last sale date.
        /// </summary>
        private static void EnrichStockItemsWithLastSaleDate(OleDbConnection conn, List<StockItem> items, CancellationToken cancellationToken)
        {
            if (items.Count == 0)
                return;

            var stockIds = items.Select(x => x.StockId).ToList();
            var lastSaleDates = GetLastSaleDatesForStocks(conn, stockIds, cancellationToken);
            // Computed once per page, not per item, so every unsold item in the page shares the
            // same phrase.
            var oldestSaleDate = GetOldestSaleDate(conn);

            foreach (var item in items)
            {
                if (lastSaleDates.TryGetValue(item.StockId, out var date))
                {
                    // Written without a time-zone marker or fractional seconds, so it is the
                    // database's stored local value formatted as text.
                    item.LastSaleDate = date.ToString("yyyy-MM-ddTHH:mm:ss");
                }
                else if (oldestSaleDate.HasValue)
                {
                    // Local clock minus the oldest sale date. If that sale was 400 days ago, the
                    // item reads 'Could be sold older than 1 year and 1 month ago or never sold'.
                    var timeAgo = DateTime.Now - oldestSaleDate.Value;
                    var timeAgoDescription = GetTimeAgoDescription(timeAgo);
                    item.LastSaleDate = $"Could be sold older than {timeAgoDescription} ago or never sold";
                }
                else
                {
                    // Reached only when no SA audit row exists at all or the oldest-sale query
                    // failed and returned null.
                    item.LastSaleDate = "Never sold";
                }
            }
        }

        /// <summary>
        /// Calculates selling price from rule.
        /// </summary>
        /// <param name="rule">Rule number (0-5)</param>
        /// <param name="value">Value from database</param>
        /// <param name="sellInc">Inc selling price</param>
        /// <param name="costInc">Inc cost price</param>
        /// <returns>Calculated price or null if rule is 0 (None)</returns>
        private static double? CalculatePriceByRule(int rule, double value, double sellInc, double costInc)
        {
            // Rule numbers outside 0 to 5 fall to the default branch and return null just like
            // rule 0, so that grade stays empty instead of raising an error.
            switch (rule)
            {
                case 0: // None
                    return null;
                case 1: // Sell Inc - percentage discount
                    // The value is a percentage off the inc sell price: value 10 on sellInc 110
                    // gives 110 - 11 = 99.
                    return sellInc - (sellInc * (value / 100));
                case 2: // Sell Inc - dollar discount
                    // A flat amount off the sell price: value 5 on 110 gives 105. The result is
                    // not clamped, so a discount larger than the price gives a negative figure.
                    return sellInc - value;
                case 3: // Fixed Price
                    return value;
                case 4: // Cost Inc + percentage markup
                    // A percentage markup on inc cost: value 25 on costInc 80 gives 80 + 20 = 100.
                    return costInc + (costInc * (value / 100));
                case 5: // Cost Inc + dollar markup
                    return costInc + value;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Calculates all four pricing RULE-GRADE prices (A/B/C/D) plus the default price for an item.
        /// </summary>
        private static PricingGrades CalculatePricingGrades(PricingRuleSet rules, double sellInc, double costInc) => new PricingGrades
        {
            Default = CalculatePriceByRule(rules.DefaultRule, rules.DefaultValue, sellInc, costInc),
            GradeA = CalculatePriceByRule(rules.RuleA, rules.ValueA, sellInc, costInc),
            GradeB = CalculatePriceByRule(rules.RuleB, rules.ValueB, sellInc, costInc),
            GradeC = CalculatePriceByRule(rules.RuleC, rules.ValueC, sellInc, costInc),
            GradeD = CalculatePriceByRule(rules.RuleD, rules.ValueD, sellInc, costInc)
        };

        /// <summary>
        /// Calculates inc prices from stored prices using tax codes.
        /// </summary>
        private static (double sellInc, double costInc) CalculateIncPrices(
            double? sell,
            double? cost,
            string? salesTax,
            string? goodsTax,
            Dictionary<string, (int taxType, double percentage)> taxCodes)
        {
            // Both start at 0, so a null Sell or Cost yields 0 rather than null, and rule prices
            // built on it then use a zero base.
            double sellInc = 0;
            double costInc = 0;

            if (sell.HasValue)
            {
                // An empty or unknown tax code resolves to type 0 at 0%, which leaves sellInc
                // equal to the stored sell.
                var salesTaxInfo = GetTaxInfo(taxCodes, salesTax);
                // TaxType 0 = Sell is ex, need to add tax
                // Otherwise Sell already includes tax
                if (salesTaxInfo.TaxType == 0)
                {
                    // Example: sell 100 under a 10% type-0 code gives 100 * 1.10 = 110, while any
                    // other tax type returns the stored 100 unchanged. This result is not passed
                    // through CleanCurrencyPrecision.
                    sellInc = sell.Value * (1 + salesTaxInfo.Percentage / 100);
                }
                else
                {
                    sellInc = sell.Value;
                }
            }

            if (cost.HasValue)
            {
                var goodsTaxInfo = GetTaxInfo(taxCodes, goodsTax);
                // TaxType 0 = Cost is ex, need to add tax
                // Otherwise Cost already includes tax
                if (goodsTaxInfo.TaxType == 0)
                {
                    // The same rule applies to cost: 80 stored ex under a 12.5% type-0 code gives
                    // 80 * 1.125 = 90.
                    costInc = cost.Value * (1 + goodsTaxInfo.Percentage / 100);
                }
                else
                {
                    costInc = cost.Value;
                }
            }

            return (sellInc, costInc);
        }

        /// <summary>
        /// Enriches StockItems with calculated pricing grades arrays.
        /// </summary>
        private static void EnrichStockItemsWithPricingGrades(OleDbConnection conn, List<StockItem> items, CancellationToken cancellationToken)
        {
            // An empty page returns before tax codes or any rule tables are read.
            if (items.Count == 0)
                return;

            // First, get tax codes for inc price calculation
            var taxCodes = GetTaxCodesForPackageCalc(conn);

            // Stock-level rules are fetched by ID. Category rules are matched on each item's
            // department and category names, and the global rule needs neither.
            var stockIds = items.Select(x => x.StockId).ToList();

            // Stock-level item rules
            var stockLevelRules = GetPricingRulesStockLevel(conn, stockIds, cancellationToken);

            // Category-level rules
            var categoryLevelRules = GetPricingRulesCategoryLevel(conn, items, cancellationToken);

            // Global-level rules
            var globalLevelRule = GetPricingRulesGlobalLevel(conn);

            // Packages use the SellInc/CostInc totals already set and cleaned by
            // EnrichStockItemsWithPackageDetails, but only when both are present. Every other
            // item, including a package missing either total, gets unrounded inc prices recomputed
            // from Sell, Cost and their tax codes.
            foreach (var item in items)
            {
                // Calculate inc prices (needed for pricing calculations)
                var (sellInc, costInc) = item.IsPackage && item.SellInc.HasValue && item.CostInc.HasValue
                    ? (item.SellInc.Value, item.CostInc.Value)
                    : CalculateIncPrices(item.Sell, item.Cost, item.SalesTax, item.GoodsTax, taxCodes);

                // Stock-level
                if (stockLevelRules.TryGetValue(item.StockId, out var stockRules))
                {
                    // Each level is filled independently, so one item can carry stock, category
                    // and global grades at the same time. A level with no matching rules leaves
                    // its property as it was.
                    item.PricingGradesStock = CalculatePricingGrades(stockRules, sellInc, costInc);
                }

                // Category-level
                var categoryKey = GetCategoryKey(item.DeptName, item.Cat1, item.Cat2, item.Cat3);
                // Uses the same lowercased key builder as GetPricingRulesCategoryLevel. A null and
                // an empty category both become an empty segment, so an item with no Cat3 only
                // matches a rule row whose Cat3 is also null or empty.
                if (categoryLevelRules.TryGetValue(categoryKey, out var categoryRules))
                {
                    item.PricingGradesCategories = CalculatePricingGrades(categoryRules, sellInc, costInc);
                }

                // Global-level
                if (globalLevelRule != null)
                {
                    // globalLevelRule is a nullable struct, null when Pricing_Global is empty,
                    // missing or unreadable; in that case every item's global grades stay
                    // untouched.
                    item.PricingGradesGlobal = CalculatePricingGrades(globalLevelRule.Value, sellInc, costInc);
                }
            }
        }

        /// <summary>
        /// Gets a normalized category key for case-insensitive matching.
        /// </summary>
        private static string GetCategoryKey(string? deptName, string? cat1, string? cat2, string? cat3)
        {
            // Example: department 'Hardware', cat1 'Tools', cat2 null and cat3 null give
            // 'hardware|tools||'. Null segments stay as empty slots, so the number of separators
            // is always three.
            return $"{deptName?.ToLowerInvariant() ?? ""}|{cat1?.ToLowerInvariant() ?? ""}|{cat2?.ToLowerInvariant() ?? ""}|{cat3?.ToLowerInvariant() ?? ""}";
        }

        /// <summary>
        /// Gets stock-level pricing rules for items.
        /// </summary>
        private static Dictionary<int, PricingRuleSet> GetPricingRulesStockLevel(
            OleDbConnection conn,
            List<int> stockIds,
            CancellationToken cancellationToken)
        {
            // Reads the same Pricing_Stock columns as GetPricingRulesForStocks, without
            // date_modified, into the private PricingRuleSet struct used for grade maths. The two
            // helpers run separate queries.
            var result = new Dictionary<int, PricingRuleSet>();
            if (stockIds.Count == 0)
                return result;

            // Batches of 500 bound as positional parameters, with no try/catch, so a failure here
            // propagates out of EnrichStockItemsWithPricingGrades.
            for (int i = 0; i < stockIds.Count; i += 500)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var batch = stockIds.Skip(i).Take(500).ToList();
                var parameters = string.Join(",", batch.Select(_ => "?"));

                var sql = $@"
                SELECT stock_id, DefaultRule, RuleA, RuleB, RuleC, RuleD,
                       DefaultValue, ValueA, ValueB, ValueC, ValueD
                FROM Pricing_Stock
                WHERE stock_id IN ({parameters})";

                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 60;
                foreach (var id in batch)
                {
                    cmd.Parameters.Add("?", OleDbType.Integer).Value = id;
                }

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    int stockId = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                    if (stockId > 0)
                    {
                        result[stockId] = new PricingRuleSet
                        {
                            DefaultRule = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1)),
                            RuleA = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2)),
                            RuleB = reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3)),
                            RuleC = reader.IsDBNull(4) ? 0 : Convert.ToInt32(reader.GetValue(4)),
                            RuleD = reader.IsDBNull(5) ? 0 : Convert.ToInt32(reader.GetValue(5)),
                            DefaultValue = reader.IsDBNull(6) ? 0.0 : Convert.ToDouble(reader.GetValue(6)),
                            ValueA = reader.IsDBNull(7) ? 0.0 : Convert.ToDouble(reader.GetValue(7)),
                            ValueB = reader.IsDBNull(8) ? 0.0 : Convert.ToDouble(reader.GetValue(8)),
                            ValueC = reader.IsDBNull(9) ? 0.0 : Convert.ToDouble(reader.GetValue(9)),
                            ValueD = reader.IsDBNull(10) ? 0.0 : Convert.ToDouble(reader.GetValue(10))
                        };
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets category-level pricing rules.
        /// </summary>
        private static Dictionary<string, PricingRuleSet> GetPricingRulesCategoryLevel(
            OleDbConnection conn,
            List<StockItem> items,
            CancellationToken cancellationToken)
        {
            // Keys are already lowercased by GetCategoryKey, and the comparer is case-insensitive
            // too. If two table rows give an equal key, the later row overwrites the earlier one.
            var result = new Dictionary<string, PricingRuleSet>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // The whole Pricing_Categories table is loaded in one query rather than being
                // filtered by the page's items; matching happens afterwards, in memory, by key.
                var sql = @"
                SELECT Dept_Name, Cat1, Cat2, Cat3, DefaultRule, RuleA, RuleB, RuleC, RuleD,
                       DefaultValue, ValueA, ValueB, ValueC, ValueD
                FROM Pricing_Categories";

                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 60;
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Cancellation is checked per row, because this single query is not batched.
                    cancellationToken.ThrowIfCancellationRequested();

                    string? deptName = reader.IsDBNull(0) ? null : reader.GetValue(0)?.ToString();
                    string? cat1 = reader.IsDBNull(1) ? null : reader.GetValue(1)?.ToString();
                    string? cat2 = reader.IsDBNull(2) ? null : reader.GetValue(2)?.ToString();
                    string? cat3 = reader.IsDBNull(3) ? null : reader.GetValue(3)?.ToString();

                    var key = GetCategoryKey(deptName, cat1, cat2, cat3);
                    result[key] = new PricingRuleSet
                    {
                        DefaultRule = reader.IsDBNull(4) ? 0 : Convert.ToInt32(reader.GetValue(4)),
                        RuleA = reader.IsDBNull(5) ? 0 : Convert.ToInt32(reader.GetValue(5)),
                        RuleB = reader.IsDBNull(6) ? 0 : Convert.ToInt32(reader.GetValue(6)),
                        RuleC = reader.IsDBNull(7) ? 0 : Convert.ToInt32(reader.GetValue(7)),
                        RuleD = reader.IsDBNull(8) ? 0 : Convert.ToInt32(reader.GetValue(8)),
                        DefaultValue = reader.IsDBNull(9) ? 0.0 : Convert.ToDouble(reader.GetValue(9)),
                        ValueA = reader.IsDBNull(10) ? 0.0 : Convert.ToDouble(reader.GetValue(10)),
                        ValueB = reader.IsDBNull(11) ? 0.0 : Convert.ToDouble(reader.GetValue(11)),
                        ValueC = reader.IsDBNull(12) ? 0.0 : Convert.ToDouble(reader.GetValue(12)),
                        ValueD = reader.IsDBNull(13) ? 0.0 : Convert.ToDouble(reader.GetValue(13))
                    };
                }
            }
            catch (Exception ex)
            {
                // Rows read before a failure stay in the dictionary, so category grades can be
                // partial rather than missing entirely when the read breaks midway.
                Logger.LogError(ex, "Error fetching Pricing_Categories (table may not exist)");
            }

            return result;
        }

        /// <summary>
        /// Gets global-level pricing rules.
        /// </summary>
        private static PricingRuleSet? GetPricingRulesGlobalLevel(OleDbConnection conn)
        {
            try
            {
                // TOP 1 without ORDER BY: only one row is used, and the query does not fix which
                // row the database returns when several exist.
                var sql = @"
                SELECT TOP 1 DefaultRule, RuleA, RuleB, RuleC, RuleD,
                       DefaultValue, ValueA, ValueB, ValueC, ValueD
                FROM Pricing_Global";

                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 30;
                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    return new PricingRuleSet
                    {
                        DefaultRule = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0)),
                        RuleA = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1)),
                        RuleB = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2)),
                        RuleC = reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3)),
                        RuleD = reader.IsDBNull(4) ? 0 : Convert.ToInt32(reader.GetValue(4)),
                        DefaultValue = reader.IsDBNull(5) ? 0.0 : Convert.ToDouble(reader.GetValue(5)),
                        ValueA = reader.IsDBNull(6) ? 0.0 : Convert.ToDouble(reader.GetValue(6)),
                        ValueB = reader.IsDBNull(7) ? 0.0 : Convert.ToDouble(reader.GetValue(7)),
                        ValueC = reader.IsDBNull(8) ? 0.0 : Convert.ToDouble(reader.GetValue(8)),
                        ValueD = reader.IsDBNull(9) ? 0.0 : Convert.ToDouble(reader.GetValue(9))
                    };
                }
            }
            catch (Exception ex)
            {
                // A missing table or read error falls through to null, exactly like an empty
                // table, after the error is logged.
                Logger.LogError(ex, "Error fetching Pricing_Global (table may not exist)");
            }

            return null;
        }

        /// <summary>
        /// Calculates promotion RRP based on pricing type.
        /// </summary>
        private static double CalculatePromotionRRP(double currentRRP, int pricingType, double pricingValue)
        {
            // Type 0 treats the value as a signed percentage: -20 on 50 gives 50 * 80/100 = 40,
            // and +10 gives 55. Type 1 adds the value, type 2 replaces the price, and any other
            // type keeps the current price.
            return pricingType switch
            {
                0 => currentRRP * ((100 + pricingValue) / 100), // Percentage increase/decrease
                1 => currentRRP + pricingValue,                  // Dollar increase/decrease
                2 => pricingValue,                               // Fixed price
                _ => currentRRP
            };
        }

        /// <summary>
        /// Enriches StockItems with their current promotion info and adjusted prices.
        /// </summary>
        private static void EnrichStockItemsWithPromotions(OleDbConnection conn, List<StockItem> items, CancellationToken cancellationToken)
        {
            if (items.Count == 0)
                return;

            // Packages are skipped by their IsPackage flag, which
            // EnrichStockItemsWithPackageDetails sets. If that enricher had not run first,
            // packages would be priced here as ordinary stock.
            var stockItemsToEnrich = items.Where(x => !x.IsPackage).ToList();
            if (stockItemsToEnrich.Count == 0)
                return;

            var stockIds = stockItemsToEnrich.Select(x => x.StockId).ToList();
            var promotions = GetCurrentPromotionsForStocks(conn, stockIds, cancellationToken);
            // Tax codes are read only to rebuild an inc price for items whose SellInc was never
            // set.
            var taxCodes = GetTaxCodesForPackageCalc(conn);

            foreach (var item in stockItemsToEnrich)
            {
                // Items without an active promotion keep their IsOnPromotion and Promotion values;
                // nothing is reset here.
                if (promotions.TryGetValue(item.StockId, out var promo))
                {
                    // Calculate original inc price from existing sell/tax data
                    double currentSellInc;
                    // SellInc normally comes from EnrichStockItemsWithPrices, already passed
                    // through CleanCurrencyPrecision. Only when it is missing is an unrounded inc
                    // price recomputed, and that recomputation yields 0 when Sell is also null.
                    if (item.SellInc.HasValue)
                    {
                        currentSellInc = item.SellInc.Value;
                    }
                    else
                    {
                        var (calculatedSellInc, _) = CalculateIncPrices(item.Sell, item.Cost, item.SalesTax, item.GoodsTax, taxCodes);
                        currentSellInc = calculatedSellInc;
                    }

                    // Calculate adjusted promotion price
                    double promotionRRP = CalculatePromotionRRP(currentSellInc, promo.PricingType, promo.PricingValue);

                    // The original inc price travels with the promotion as OriginalSellInc, so a
                    // consumer can show both the normal and the promotional figure.
                    item.IsOnPromotion = true;
                    item.Promotion = new PromotionInfo
                    {
                        PromotionId = promo.PromotionId,
                        Name = promo.Name,
                        StartDate = promo.StartDate,
                        EndDate = promo.EndDate,
                        PricingType = promo.PricingType,
                        PricingValue = promo.PricingValue,
                        PromotionRRP = promotionRRP,
                        OriginalSellInc = currentSellInc
                    };
                }
            }
        }

        /// <summary>
        /// Gets active promotions with pricing details for multiple stock IDs.
        /// </summary>
        private static Dictionary<int, PromotionData> GetCurrentPromotionsForStocks(
            OleDbConnection conn,
            List<int> stockIds,
            CancellationToken cancellationToken)
        {
            var result = new Dictionary<int, PromotionData>();
            if (stockIds.Count == 0)
                return result;

            // Each batch of 500 IDs runs as its own query inside its own try, so one failing batch
            // does not stop the later ones.
            for (int i = 0; i < stockIds.Count; i += 500)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var batch = stockIds.Skip(i).Take(500).ToList();
                var batchStr = string.Join(",", batch);

                // Filtering happens in the database: the item link must be active, the promotion
                // status must be non-zero, and Access's Now() must lie between start and end date
                // inclusive.
                var sql = $@"
                SELECT pi.stock_id, p.promotion_id, p.name, p.start_date, p.end_date, 
                       p.pricing_type, p.pricing_value
                FROM Promotions p 
                INNER JOIN Promotion_Items pi ON p.promotion_id = pi.promotion_id
                WHERE pi.stock_id IN ({batchStr})
                  AND pi.status = True
                  AND p.status <> 0
                  AND Now() >= p.start_date 
                  AND Now() <= p.end_date";

                try
                {
                    using var cmd = new OleDbCommand(sql, conn);
                    cmd.CommandTimeout = 60;
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        int stockId = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                        // The first matching row per stock is kept and later ones are ignored. The
                        // query has no ORDER BY, so when a stock sits in several active
                        // promotions, which one is kept is not fixed.
                        if (stockId > 0 && !result.ContainsKey(stockId))
                        {
                            result[stockId] = new PromotionData
                            {
                                PromotionId = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1)),
                                Name = reader.IsDBNull(2) ? null : reader.GetValue(2)?.ToString(),
                                StartDate = reader.IsDBNull(3) ? null : Convert.ToDateTime(reader.GetValue(3)),
                                EndDate = reader.IsDBNull(4) ? null : Convert.ToDateTime(reader.GetValue(4)),
                                PricingType = reader.IsDBNull(5) ? 0 : Convert.ToInt32(reader.GetValue(5)),
                                PricingValue = reader.IsDBNull(6) ? 0.0 : Convert.ToDouble(reader.GetValue(6))
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed batch is logged and skipped while the loop continues, so promotions
                    // can be missing for some IDs and present for others.
                    Logger.LogError(ex, "Error fetching Promotions (table may not exist)");
                }
            }

            return result;
        }

        /// <summary>
        /// Enriches StockItems with existing serial numbers for serialized items.
        /// </summary>
        private static void EnrichStockItemsWithSerialNumbers(OleDbConnection conn, List<StockItem> items, CancellationToken cancellationToken)
        {
            if (items.Count == 0)
                return;

            // Only items flagged TrackSerial are queried, and each such item ends up with a list,
            // empty when no unit is available. Other items keep whatever SerialNumbers they
            // already had.
            var serializedItems = items.Where(x => x.TrackSerial).ToList();
            if (serializedItems.Count == 0)
                return;

            var stockIds = serializedItems.Select(x => x.StockId).ToList();
            var serialMap = GetAvailableSerialNumbersForStocks(conn, stockIds, cancellationToken);

            foreach (var item in serializedItems)
            {
                if (serialMap.TryGetValue(item.StockId, out var serials))
                {
                    item.SerialNumbers = serials;
                }
                else
                {
                    item.SerialNumbers = new List<SerialNumberItem>();
                }
            }
        }

        /// <summary>
        /// Gets available serial numbers and their age for multiple stock IDs.
        /// </summary>
        private static Dictionary<int, List<SerialNumberItem>> GetAvailableSerialNumbersForStocks(
            OleDbConnection conn,
            List<int> stockIds,
            CancellationToken cancellationToken)
        {
            var result = new Dictionary<int, List<SerialNumberItem>>();
            if (stockIds.Count == 0)
                return result;

            // 100 IDs per batch give 300 bound parameters, because the same IN list appears three
            // times in the SQL.
            const int maxParams = 100; // each batch is bound 3 times = 3 * batch size params
            for (int i = 0; i < stockIds.Count; i += maxParams)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var batch = stockIds.Skip(i).Take(maxParams).ToList();
                var parameters = string.Join(",", batch.Select(_ => "?"));

                // A unit is listed as available when it has a GR or SI trail row for these stocks,
                // has no trail row of any other type for the same stocks, and is not named as
                // original_id by any trail row. That last condition hides units replaced through
                // CommitFilledSerialNumber.
                var sql = $@"
                SELECT 
                    sat.stock_id,
                    sat.serialaudit_id,
                    sa.number,
                    sa.warranty_date,
                    sa.date_created
                FROM SerialAuditTrail sat
                INNER JOIN SerialAudit sa ON sat.serialaudit_id = sa.serialaudit_id
                WHERE sat.stock_id IN ({parameters})
                  AND sat.type IN ('GR', 'SI')
                  AND sat.serialaudit_id NOT IN (
                      SELECT serialaudit_id FROM SerialAuditTrail 
                      WHERE stock_id IN ({parameters}) AND type NOT IN ('GR', 'SI') AND serialaudit_id IS NOT NULL
                  )
                  AND sat.serialaudit_id NOT IN (
                      SELECT original_id FROM SerialAuditTrail 
                      WHERE stock_id IN ({parameters}) AND original_id IS NOT NULL
                  )
                ORDER BY sat.stock_id, sa.serialaudit_id";

                try
                {
                    using var cmd = new OleDbCommand(sql, conn);
                    cmd.CommandTimeout = 60;
                    // parameters repeated for 3 subqueries
                    for (int rep = 0; rep < 3; rep++)
                    {
                        // Positional binding: the three copies fill the outer IN list and then the
                        // two subquery lists in turn. Every copy carries the same IDs, so only the
                        // count and order within a copy must match the placeholders.
                        foreach (var id in batch)
                        {
                            cmd.Parameters.Add("?", OleDbType.Integer).Value = id;
                        }
                    }

                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        int stockId = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                        int serialAuditId = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));

                        // Rows without a positive stock or serial-audit id are ignored rather than
                        // returned with zero ids.
                        if (stockId > 0 && serialAuditId > 0)
                        {
                            string? number = reader.IsDBNull(2) ? null : reader.GetValue(2)?.ToString();
                            // Day zero (1899-12-30) is stored when a unit has no warranty date.
                            DateTime? warranty = reader.IsDBNull(3) ? null : Convert.ToDateTime(reader.GetValue(3));
                            // A null warranty fails the lifted '>' comparison, so it becomes an
                            // empty string just like the day-zero value, and .Value is only
                            // reached when a real date is present.
                            string warrantyDate = warranty > new DateTime(1899, 12, 30) ? warranty.Value.ToString("yyyy-MM-dd") : "";
                            int age = 0;

                            if (!reader.IsDBNull(4))
                            {
                                DateTime dateCreated = Convert.ToDateTime(reader.GetValue(4));
                                // Age is the number of whole calendar days between the creation
                                // date and today on the local date, so a unit created at any time
                                // yesterday has age 1.
                                age = (DateTime.Today - dateCreated.Date).Days;
                            }

                            // Lists are built per stock and keep the query's serialaudit_id order.
                            if (!result.TryGetValue(stockId, out var list))
                            {
                                list = new List<SerialNumberItem>();
                                result[stockId] = list;
                            }

                            list.Add(new SerialNumberItem
                            {
                                SerialAuditId = serialAuditId,
                                Number = number,
                                WarrantyDate = warrantyDate,
                                Age = age
                            });
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Logged per batch; the loop carries on with the next batch, and IDs from the
                    // failed batch get empty lists in the enricher.
                    Logger.LogError(ex, "Error fetching SerialAuditTrail (table may not exist)");
                }
            }

            return result;
        }

        /// <summary>
        /// Commits new and updated serial numbers from PendingTransaction items to the MDB.
        /// </summary>
        public static int CommitSerialNumbersForTransaction(
            string shopfrontId,
            int stockId,
            string tranType,
            int typeId,
            int typeLineId,
            List<CommitSerialNumberItem> serialNumbers,
            CancellationToken cancellationToken = default)
        {
            // A null or empty list returns 0 before any config lookup, so an unknown shopfront is
            // not detected on this path.
            if (serialNumbers == null || serialNumbers.Count == 0)
                return 0;

            var mdbPath = GetDbPath(shopfrontId);
            var dbPassword = GetDbPassword(shopfrontId);

            if (!File.Exists(mdbPath))
            {
                throw new FileNotFoundException("Database not found: " + mdbPath);
            }

            int commitedCount = 0;

            try
            {
                // This overload owns its connection and transaction, so every serial in the list
                // is committed together or none are.
                using var conn = new OleDbConnection(GetConnectionString(mdbPath, dbPassword));
                conn.Open();

                using var tx = conn.BeginTransaction();
                try
                {
                    commitedCount = CommitSerialNumbersForTransactionInternal(conn, tx, stockId, tranType, typeId, typeLineId, serialNumbers, cancellationToken);
                    tx.Commit();
                }
                catch
                {
                    // Rollback is followed by a rethrow, and the outer catch logs and rethrows
                    // again, so callers always receive the original exception.
                    tx.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error during CommitSerialNumbersForTransaction");
                throw;
            }

            return commitedCount;
        }

        /// <summary>
        /// Commits serial numbers using an existing open connection and transaction.
        /// </summary>
        public static int CommitSerialNumbersForTransaction(
            OleDbConnection conn,
            OleDbTransaction transaction,
            int stockId,
            string transactionType,
            int commitTransactionId,
            int commitTransactionLineId,
            List<CommitSerialNumberItem> serialNumbersToCommit,
            CancellationToken cancellationToken = default)
        {
            // The connection and transaction belong to the caller: nothing is committed or rolled
            // back here, so these writes succeed or fail with whatever else the caller does in
            // that transaction.
            if (serialNumbersToCommit == null || serialNumbersToCommit.Count == 0)
                return 0;

            try
            {
                return CommitSerialNumbersForTransactionInternal(conn, transaction, stockId, transactionType, commitTransactionId, commitTransactionLineId, serialNumbersToCommit, cancellationToken);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error during CommitSerialNumbersForTransaction");
                throw;
            }
        }

        private static int CommitSerialNumbersForTransactionInternal(
            OleDbConnection conn,
            OleDbTransaction tx,
            int stockId,
            string tranType,
            int typeId,
            int typeLineId,
            List<CommitSerialNumberItem> serialNumbers,
            CancellationToken cancellationToken)
        {
            // Counts processed entries, not rows written. An entry with a blank number is skipped
            // and does not count, even though a valid entry writes one to three trail rows.
            int commitedCount = 0;

            foreach (var item in serialNumbers)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrEmpty(item.Number))
                    continue;

                // Parse WarrantyDate string "yyyy-MM-dd" if present
                DateTime? warrantyDate = null;
                // DateTime.TryParse uses the current culture; an unparsable string leaves
                // warrantyDate null. A parsed date keeps its day but takes the current time of
                // day, so a date entered at 14:05:09 is stored with 14:05:09.
                if (!string.IsNullOrEmpty(item.WarrantyDate) && DateTime.TryParse(item.WarrantyDate, out var wd))
                {
                    var datePart = wd.Date;
                    warrantyDate = datePart.Add(DateTime.Now.TimeOfDay);
                }

                // A null or non-positive SerialAuditId means the unit has no SerialAudit row yet,
                // so a new one is created.
                if (!item.SerialAuditId.HasValue || item.SerialAuditId.Value <= 0)
                {
                    // Insert completely new serial unit
                    CommitNewSerialNumber(conn, tx, stockId, tranType, typeId, typeLineId, item.Number, warrantyDate, cancellationToken);
                }
                else
                {
                    // Either filling blank serial or modifying/adjusting existing serial
                    string? originalNumber = GetOriginalSerialNumber(conn, tx, item.SerialAuditId.Value);
                    // The comparison is ordinal and case-sensitive: 'abc123' against a stored
                    // 'ABC123' counts as a different number and takes the filled path, which
                    // creates a new SerialAudit row.
                    if (string.IsNullOrEmpty(originalNumber) || !string.Equals(originalNumber, item.Number, StringComparison.Ordinal))
                    {
                        // Typed a new serial number onto a blank/existing item
                        CommitFilledSerialNumber(conn, tx, stockId, tranType, typeId, typeLineId, item.SerialAuditId.Value, item.Number, warrantyDate, cancellationToken);
                    }
                    else
                    {
                        // Same serial number, just possibly updated warranty/date
                        CommitExistingSerialNumber(conn, tx, stockId, tranType, typeId, typeLineId, item.SerialAuditId.Value, warrantyDate, cancellationToken);
                    }
                }

                commitedCount++;
            }

            return commitedCount;
        }

        /// <summary>
        /// Returns null both when no row has this id and when its number is null; the caller treats
        /// both as a blank unit.
        /// </summary>
        private static string? GetOriginalSerialNumber(OleDbConnection conn, OleDbTransaction tx, int serialAuditId)
        {
            using var cmd = new OleDbCommand("SELECT [number] FROM SerialAudit WHERE serialaudit_id = ?", conn, tx);
            cmd.CommandTimeout = 30;
            cmd.Parameters.Add("?", OleDbType.Integer).Value = serialAuditId;
            var result = cmd.ExecuteScalar();
            return result == null || result == DBNull.Value ? null : result.ToString();
        }

        /// <summary>
        /// The next id is MAX+1, read inside the caller's transaction: MAX 41 gives 42, and an
        /// empty table gives 1. Each insert must finish before the next id is read, or two rows
        /// would receive the same id.
        /// </summary>
        private static int GetNextSerialAuditId(OleDbConnection conn, OleDbTransaction tx)
        {
            using var cmd = new OleDbCommand("SELECT MAX(serialaudit_id) FROM SerialAudit", conn, tx);
            cmd.CommandTimeout = 30;
            var result = cmd.ExecuteScalar();
            int current = (result == null || result == DBNull.Value) ? 0 : Convert.ToInt32(result);
            return current + 1;
        }

        /// <summary>
        /// Same MAX+1 scheme for trail_id. Callers fetch a fresh id immediately before each
        /// InsertSerialAuditTrail, so the second of two rows sees the first and gets the following
        /// number.
        /// </summary>
        private static int GetNextSerialAuditTrailId(OleDbConnection conn, OleDbTransaction tx)
        {
            using var cmd = new OleDbCommand("SELECT MAX(trail_id) FROM SerialAuditTrail", conn, tx);
            cmd.CommandTimeout = 30;
            var result = cmd.ExecuteScalar();
            int current = (result == null || result == DBNull.Value) ? 0 : Convert.ToInt32(result);
            return current + 1;
        }

        private static void CommitNewSerialNumber(
            OleDbConnection conn,
            OleDbTransaction tx,
            int stockId,
            string tranType,
            int typeId,
            int typeLineId,
            string number,
            DateTime? warrantyDate,
            CancellationToken cancellationToken)
        {
            int newSerialAuditId = GetNextSerialAuditId(conn, tx);
            const string insertSerialColAuditSql = "INSERT INTO SerialAudit (serialaudit_id, [number], warranty_date, date_created) VALUES (?, ?, ?, ?)";
            using (var cmd = new OleDbCommand(insertSerialColAuditSql, conn, tx))
            {
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add("?", OleDbType.Integer).Value = newSerialAuditId;
                cmd.Parameters.Add("?", OleDbType.VarWChar).Value = number;
                // Without a warranty date the day-zero value is stored, which
                // GetAvailableSerialNumbersForStocks turns back into an empty warranty string.
                cmd.Parameters.Add("?", OleDbType.Date).Value = warrantyDate ?? new DateTime(1899, 12, 30);
                cmd.Parameters.Add("?", OleDbType.Date).Value = DateTime.Now;
                cmd.ExecuteNonQuery();
            }

            // Write trail entries: a 0-movement placeholder, then a +1 movement
            int trailId = GetNextSerialAuditTrailId(conn, tx);
            // Both rows for the new unit carry original_id 0. The second trail id is read only
            // after the first insert, so the ids follow each other, for example 42 then 43.
            InsertSerialAuditTrail(conn, tx, trailId, stockId, newSerialAuditId, 0, tranType, typeId, typeLineId, 0); // Initial original placeholder

            int subsequentTrailId = GetNextSerialAuditTrailId(conn, tx);
            InsertSerialAuditTrail(conn, tx, subsequentTrailId, stockId, newSerialAuditId, 0, tranType, typeId, typeLineId, 1); // Standard movements
        }

        private static void CommitFilledSerialNumber(
            OleDbConnection conn,
            OleDbTransaction tx,
            int stockId,
            string tranType,
            int typeId,
            int typeLineId,
            int originalSerialAuditId,
            string number,
            DateTime? warrantyDate,
            CancellationToken cancellationToken)
        {
            // A corrected number never overwrites the original SerialAudit row: a new row is
            // created, and the old unit is referenced through original_id on the trail.
            int newSerialAuditId = GetNextSerialAuditId(conn, tx);
            const string insertSerialColAuditSql = "INSERT INTO SerialAudit (serialaudit_id, [number], warranty_date, date_created) VALUES (?, ?, ?, ?)";
            using (var cmd = new OleDbCommand(insertSerialColAuditSql, conn, tx))
            {
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add("?", OleDbType.Integer).Value = newSerialAuditId;
                cmd.Parameters.Add("?", OleDbType.VarWChar).Value = number;
                cmd.Parameters.Add("?", OleDbType.Date).Value = warrantyDate ?? new DateTime(1899, 12, 30);
                cmd.Parameters.Add("?", OleDbType.Date).Value = DateTime.Now;
                cmd.ExecuteNonQuery();
            }

            // For IV, a single +1 row on the new unit points back to the original id, and that
            // original_id reference removes the original from the available-serial query.
            if (tranType == "IV")
            {
                // Invoice pattern: only +1 mapping to the corrected serial number
                int trailId = GetNextSerialAuditTrailId(conn, tx);
                InsertSerialAuditTrail(conn, tx, trailId, stockId, newSerialAuditId, originalSerialAuditId, tranType, typeId, typeLineId, 1);
            }
            else
            {
                // Receive pattern: -1 trace placeholder on old/blank col, +1 trace on corrected serial number col
                {
                    // Order matters: the -1 row on the original unit is inserted before the id for
                    // the +1 row is read, so the two rows get consecutive trail ids.
                    int trailMinusId = GetNextSerialAuditTrailId(conn, tx);
                    InsertSerialAuditTrail(conn, tx, trailMinusId, stockId, originalSerialAuditId, 0, tranType, typeId, typeLineId, -1);

                    int trailPlusId = GetNextSerialAuditTrailId(conn, tx);
                    InsertSerialAuditTrail(conn, tx, trailPlusId, stockId, newSerialAuditId, originalSerialAuditId, tranType, typeId, typeLineId, 1);
                }
            }
        }

        private static void CommitExistingSerialNumber(
            OleDbConnection conn,
            OleDbTransaction tx,
            int stockId,
            string tranType,
            int typeId,
            int typeLineId,
            int serialAuditId,
            DateTime? warrantyDate,
            CancellationToken cancellationToken)
        {
            // Without a parsed warranty date the stored warranty is left unchanged; the trail row
            // below is written either way.
            if (warrantyDate.HasValue)
            {
                using var cmd = new OleDbCommand("UPDATE SerialAudit SET warranty_date = ? WHERE serialaudit_id = ?", conn, tx);
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add("?", OleDbType.Date).Value = warrantyDate.Value;
                cmd.Parameters.Add("?", OleDbType.Integer).Value = serialAuditId;
                cmd.ExecuteNonQuery();
            }

            // Insert regular movement trail document
            int trailId = GetNextSerialAuditTrailId(conn, tx);
            // Movement +1 with original_id 0, the same shape as the standard movement row written
            // for a brand-new unit.
            InsertSerialAuditTrail(conn, tx, trailId, stockId, serialAuditId, 0, tranType, typeId, typeLineId, 1);
        }

        private static void InsertSerialAuditTrail(
            OleDbConnection conn,
            OleDbTransaction tx,
            int trailId,
            int stockId,
            int serialAuditId,
            int originalId,
            string tranType,
            int typeId,
            int typeLineId,
            int movement)
        {
            // Nine positional parameters in column order; the Add calls below must stay in this
            // exact sequence.
            const string sql = @"INSERT INTO SerialAuditTrail 
              (trail_id, stock_id, serialaudit_id, original_id, [type], type_id, type_line_id, trail_date, movement) 
              VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)";

            using var cmd = new OleDbCommand(sql, conn, tx);
            cmd.CommandTimeout = 30;
            cmd.Parameters.Add("?", OleDbType.Integer).Value = trailId;
            cmd.Parameters.Add("?", OleDbType.Integer).Value = stockId;
            cmd.Parameters.Add("?", OleDbType.Integer).Value = serialAuditId;
            cmd.Parameters.Add("?", OleDbType.Integer).Value = originalId;
            cmd.Parameters.Add("?", OleDbType.VarWChar).Value = tranType;
            cmd.Parameters.Add("?", OleDbType.Integer).Value = typeId;
            cmd.Parameters.Add("?", OleDbType.Integer).Value = typeLineId;
            // trail_date is the local time of this insert, so rows written in one commit can
            // differ by fractions of a second.
            cmd.Parameters.Add("?", OleDbType.Date).Value = DateTime.Now;
            cmd.Parameters.Add("?", OleDbType.Integer).Value = movement;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Enriches StockItems with calculated package components, costs, and prices.
        /// Only enriches items where Package == -1.
        /// </summary>
        private static void EnrichStockItemsWithPackageDetails(OleDbConnection conn, List<StockItem> items, CancellationToken cancellationToken)
        {
            // Package values pass through GetNullableDouble, which maps an Access Yes (true) to
            // -1, so a Yes/No field or a numeric -1 both qualify, while 0, null or any other
            // number do not.
            if (items.Count == 0)
                return;

            // Filter items that are packages (Package = -1)
            var packageItems = items.Where(x => x.Package.HasValue && x.Package.Value == -1).ToList();
            if (packageItems.Count == 0)
                return;

            foreach (var pkg in packageItems)
            {
                // IsPackage is set before any component lookup, so later enrichers see it even for
                // a package that has no component rows.
                pkg.IsPackage = true;
            }

            var packageIds = packageItems.Select(x => x.StockId).ToList();

            var packageDataMap = GetPackageComponentsWithPricing(conn, packageIds, cancellationToken);

            foreach (var pkg in packageItems)
            {
                if (packageDataMap.TryGetValue(pkg.StockId, out var data))
                {
                    pkg.PackageComponents = data.Components;
                    // Totals are summed over the components, then passed through
                    // CleanCurrencyPrecision. EnrichStockItemsWithPrices skips packages, so these
                    // remain the package's final ex/inc figures.
                    pkg.CostEx = CleanCurrencyPrecision(data.CostEx);
                    pkg.CostInc = CleanCurrencyPrecision(data.CostInc);
                    pkg.SellEx = CleanCurrencyPrecision(data.SellEx);
                    pkg.SellInc = CleanCurrencyPrecision(data.SellInc);
                }
                else
                {
                    // A package with no component rows, or whose components are all missing from
                    // Stock because of the inner join, gets an empty list and zero prices.
                    pkg.PackageComponents = new List<PackageComponent>();
                    pkg.CostEx = 0;
                    pkg.CostInc = 0;
                    pkg.SellEx = 0;
                    pkg.SellInc = 0;
                }
            }
        }

        /// <summary>
        /// Per-package accumulator: cost totals are per-unit costs multiplied by component
        /// quantity, and sell totals add each line's already-multiplied figures.
        /// </summary>
        private class PackageData
        {
            public List<PackageComponent> Components { get; set; } = new List<PackageComponent>();
            public double CostEx { get; set; }
            public double CostInc { get; set; }
            public double SellEx { get; set; }
            public double SellInc { get; set; }
        }

        /// <summary>
        /// Fetches package components and calculates aggregate cost and sell prices.
        /// </summary>
        private static Dictionary<int, PackageData> GetPackageComponentsWithPricing(
            OleDbConnection conn,
            List<int> packageIds,
            CancellationToken cancellationToken)
        {
            var result = new Dictionary<int, PackageData>();
            if (packageIds.Count == 0)
                return result;

            // Fetch tax codes for caching
            var taxCodes = GetTaxCodesForPackageCalc(conn);

            // Query parent prices if packageIds exist
            var parentTaxInfo = GetPackageParentInfo(conn, packageIds);

            // 100 package IDs per batch, each bound as one positional parameter. Parent tax info
            // and tax codes were loaded once above for all batches.
            const int maxInClause = 100;
            for (int i = 0; i < packageIds.Count; i += maxInClause)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var batch = packageIds.Skip(i).Take(maxInClause).ToList();
                var parameters = string.Join(",", batch.Select(_ => "?"));

                // Query joining Package and Stock
                var sql = $@"
                SELECT 
                    Package.package_id,
                    Package.stock_id,
                    Package.quantity,
                    Package.sell_inc,
                    Stock.description,
                    Stock.barcode,
                    Stock.cost,
                    Stock.goods_tax,
                    Stock.sales_tax
                FROM Package
                INNER JOIN Stock ON Package.stock_id = Stock.stock_id
                WHERE Package.package_id IN ({parameters})
                ORDER BY Package.package_id, Package.stock_id";

                // The inner join to Stock drops any Package row whose component stock row is
                // missing, so such components neither appear in the list nor add to the totals.
                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 60;
                foreach (var id in batch)
                {
                    cmd.Parameters.Add("?", OleDbType.Integer).Value = id;
                }

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int pId = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                    int stockId = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
                    // A null quantity counts as 0, so that component is listed but adds nothing to
                    // any total.
                    double qty = reader.IsDBNull(2) ? 0 : Convert.ToDouble(reader.GetValue(2));
                    // sInc is the sell_inc stored on the Package row for that component, not the
                    // component's own Stock sell; it is treated as a per-unit inc price.
                    double sInc = reader.IsDBNull(3) ? 0 : Convert.ToDouble(reader.GetValue(3));
                    string? desc = reader.IsDBNull(4) ? null : reader.GetValue(4)?.ToString();
                    string? bc = reader.IsDBNull(5) ? null : reader.GetValue(5)?.ToString();
                    double cost = reader.IsDBNull(6) ? 0 : Convert.ToDouble(reader.GetValue(6));
                    string? goodsTaxCode = reader.IsDBNull(7) ? null : reader.GetValue(7)?.ToString();
                    string? salesTaxCode = reader.IsDBNull(8) ? null : reader.GetValue(8)?.ToString();

                    // Rows without a positive package or component id are ignored entirely.
                    if (pId > 0 && stockId > 0)
                    {
                        if (!result.TryGetValue(pId, out var data))
                        {
                            data = new PackageData();
                            result[pId] = data;
                        }

                        // Add component
                        data.Components.Add(new PackageComponent
                        {
                            StockId = stockId,
                            Quantity = qty,
                            Description = desc,
                            Barcode = bc,
                            SellInc = sInc
                        });

                        // Calculate component cost and sell
                        var goodsTaxInfo = GetTaxInfo(taxCodes, goodsTaxCode);
                        double costEx;
                        double costInc;
                        // Stored-ex cost 10 under 10% gives costEx 10 and costInc 11; stored-inc
                        // cost 11 under 10% also gives costEx 10 and costInc 11. Both are per unit
                        // and multiplied by qty below.
                        if (goodsTaxInfo.TaxType == 0) // TaxType 0 = stored ex
                        {
                            costEx = cost;
                            costInc = cost * (1 + goodsTaxInfo.Percentage / 100.0);
                        }
                        else // Stored inc
                        {
                            costEx = cost / (1 + goodsTaxInfo.Percentage / 100.0);
                            costInc = cost;
                        }

                        // Example: sInc 11 with qty 2 gives a line sell inc of 22.
                        var lineSellInc = sInc * qty;

                        // When the parent's tax_components flag is set, each component uses its own sales tax code;
                        // otherwise the parent's sales tax code applies.
                        double sellEx;
                        // A package missing from parentTaxInfo yields (false, null), which takes
                        // the parent branch with no code and therefore 0%, so sellEx equals sInc *
                        // qty.
                        var parentInfo = parentTaxInfo.GetValueOrDefault(pId);
                        if (parentInfo.dontUse)
                        {
                            var salesTaxInfo = GetTaxInfo(taxCodes, salesTaxCode);
                            // The same rule as the parent branch below, with the component's own code.
                            if (salesTaxInfo.TaxType == 0)
                            {
                                // Example: sInc 11 under a type-0 10% code with qty 2 gives (11 /
                                // 1.10) * 2 = 20. A code of any other type keeps the inc figure as
                                // the ex figure.
                                sellEx = (sInc / (1 + salesTaxInfo.Percentage / 100.0)) * qty;
                            }
                            else
                            {
                                sellEx = sInc * qty;
                            }
                        }
                        else
                        {
                            var pkgTaxInfo = GetTaxInfo(taxCodes, parentInfo.parentSalesTax);
                            if (pkgTaxInfo.TaxType == 0)
                            {
                                sellEx = (sInc / (1 + pkgTaxInfo.Percentage / 100.0)) * qty;
                            }
                            else
                            {
                                sellEx = sInc * qty;
                            }
                        }

                        // Costs are per unit and scaled here, while sellEx and lineSellInc already
                        // include qty and are added as they are. For the example component: CostEx
                        // +20, CostInc +22, SellEx +20, SellInc +22.
                        data.CostEx += costEx * qty;
                        data.CostInc += costInc * qty;
                        data.SellEx += sellEx;
                        data.SellInc += lineSellInc;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads each package's own Stock row. The returned flag, named dontUse, is true when
        /// tax_components is set, and the caller then uses each component's own sales tax code
        /// instead of the parent's.
        /// </summary>
        private static Dictionary<int, (bool dontUse, string? parentSalesTax)> GetPackageParentInfo(OleDbConnection conn, List<int> packageIds)
        {
            var result = new Dictionary<int, (bool, string?)>();
            if (packageIds.Count == 0) return result;

            for (int i = 0; i < packageIds.Count; i += 500)
            {
                // Batches of 500 with no cancellation check and no try/catch, so a failure here
                // propagates through GetPackageComponentsWithPricing.
                var batch = packageIds.Skip(i).Take(500).ToList();
                var parameters = string.Join(",", batch.Select(_ => "?"));

                var sql = $@"
                SELECT stock_id, tax_components, sales_tax
                FROM Stock
                WHERE stock_id IN ({parameters})";

                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 30;
                foreach (var id in batch)
                {
                    cmd.Parameters.Add("?", OleDbType.Integer).Value = id;
                }

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    int sid = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                    if (sid > 0)
                    {
                        // Access Number (-1/0) for tax_components
                        bool dontUse = false;
                        if (!reader.IsDBNull(1))
                        {
                            var val = reader.GetValue(1);
                            // Yes/No arrives as bool, and numeric columns as int or short where
                            // any non-zero value means set. A value of another runtime type, such
                            // as double, leaves the flag false.
                            if (val is bool b) dontUse = b;
                            else if (val is int intVal) dontUse = intVal != 0;
                            else if (val is short s) dontUse = s != 0;
                        }
                        string? salesTax = reader.IsDBNull(2) ? null : reader.GetValue(2)?.ToString();
                        result[sid] = (dontUse, salesTax);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Null, empty and unknown codes all resolve to type 0 at 0%, so a price passes through
        /// unchanged either way: ex 100 becomes inc 100.
        /// </summary>
        private static TaxInfo GetTaxInfo(Dictionary<string, (int taxType, double percentage)> taxCodes, string? taxCode)
        {
            if (string.IsNullOrEmpty(taxCode))
            {
                return new TaxInfo { TaxType = 0, Percentage = 0.0 };
            }
            if (taxCodes.TryGetValue(taxCode, out var info))
            {
                return new TaxInfo { TaxType = info.taxType, Percentage = info.percentage };
            }
            return new TaxInfo { TaxType = 0, Percentage = 0.0 };
        }

        private static Dictionary<string, (int taxType, double percentage)> GetTaxCodesForPackageCalc(OleDbConnection conn)
        {
            // Case-insensitive on code, so an item's 'gst' matches a 'GST' row.
            var result = new Dictionary<string, (int, double)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var cmd = new OleDbCommand("SELECT code, tax_type, percentage FROM TaxCodes", conn);
                cmd.CommandTimeout = 30;
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    string? code = reader.IsDBNull(0) ? null : reader.GetValue(0)?.ToString();
                    int taxType = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
                    double pct = reader.IsDBNull(2) ? 0.0 : Convert.ToDouble(reader.GetValue(2));
                    // Rows with an empty code are dropped, and for a repeated code the first row
                    // read wins.
                    if (!string.IsNullOrEmpty(code) && !result.ContainsKey(code))
                    {
                        result[code] = (taxType, pct);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and whatever was read before it is returned. With an empty
                // dictionary every code falls back to type 0 at 0%, so ex and inc prices come out
                // equal.
                Logger.LogError(ex, "Error fetching tax codes for package calculations");
            }
            return result;
        }

        /// <summary>
        /// Enriches single-stock items with calculated Ex/Inc tax prices.
        /// </summary>
        private static void EnrichStockItemsWithPrices(OleDbConnection conn, List<StockItem> items, CancellationToken cancellationToken)
        {
            if (items.Count == 0)
                return;

            // Packages are excluded, since their prices were already set from component totals by
            // EnrichStockItemsWithPackageDetails.
            var stockItems = items.Where(x => !x.IsPackage).ToList();
            if (stockItems.Count == 0)
                return;

            var taxCodes = GetTaxCodesForPackageCalc(conn);

            foreach (var item in stockItems)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Calculate Cost Price (cost can be exclusive or inclusive based on goods_tax code type)
                if (item.Cost.HasValue)
                {
                    var goodsTaxInfo = GetTaxInfo(taxCodes, item.GoodsTax);
                    // A 10% code gives multiplier 1.10: stored-ex cost 50 gives CostEx 50 and
                    // CostInc 55, and stored-inc cost 55 gives CostEx 50 and CostInc 55, each then
                    // cleaned to three decimals where the fourth is zero.
                    var multiplier = 1 + (goodsTaxInfo.Percentage / 100.0);
                    if (goodsTaxInfo.TaxType == 0) // Stored ex
                    {
                        item.CostEx = CleanCurrencyPrecision(item.Cost.Value);
                        item.CostInc = CleanCurrencyPrecision(item.Cost.Value * multiplier);
                    }
                    else // Stored inc
                    {
                        item.CostEx = CleanCurrencyPrecision(item.Cost.Value / multiplier);
                        item.CostInc = CleanCurrencyPrecision(item.Cost.Value);
                    }
                }

                // Calculate Sell Price (sell can be exclusive or inclusive based on sales_tax code type)
                if (item.Sell.HasValue)
                {
                    // Sell follows the same rule with the sales tax code. A null Sell leaves
                    // SellEx and SellInc as they were, and EnrichStockItemsWithPromotions then
                    // recomputes its own inc price.
                    var salesTaxInfo = GetTaxInfo(taxCodes, item.SalesTax);
                    var multiplier = 1 + (salesTaxInfo.Percentage / 100.0);
                    if (salesTaxInfo.TaxType == 0) // Stored ex
                    {
                        item.SellEx = CleanCurrencyPrecision(item.Sell.Value);
                        item.SellInc = CleanCurrencyPrecision(item.Sell.Value * multiplier);
                    }
                    else // Stored inc
                    {
                        item.SellEx = CleanCurrencyPrecision(item.Sell.Value / multiplier);
                        item.SellInc = CleanCurrencyPrecision(item.Sell.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Enriches StockItems with outstanding purchase order and customer special order quantities.
        /// </summary>
        private static void EnrichStockItemsWithOrderQuantities(OleDbConnection conn, List<StockItem> items, CancellationToken cancellationToken)
        {
            if (items.Count == 0)
                return;

            var stockIds = items.Select(x => x.StockId).ToList();
            var purchaseOrderQtys = GetPurchaseOrderQuantities(conn, stockIds, cancellationToken);
            var csoQtys = GetCsoQuantities(conn, stockIds, cancellationToken);

            foreach (var item in items)
            {
                // GetValueOrDefault gives 0 for stocks with no qualifying lines, so every item in
                // the page receives a number for both quantities.
                item.PurchaseOrderQty = purchaseOrderQtys.GetValueOrDefault(item.StockId);
                item.CsoQty = csoQtys.GetValueOrDefault(item.StockId);
            }
        }

        /// <summary>
        /// Gets summed purchase order line quantities (excluding statuses -1 and 2) for multiple stock IDs.
        /// </summary>
        private static Dictionary<int, double> GetPurchaseOrderQuantities(
            OleDbConnection conn,
            List<int> stockIds,
            CancellationToken cancellationToken)
        {
            var result = new Dictionary<int, double>();
            if (stockIds.Count == 0)
                return result;

            for (int i = 0; i < stockIds.Count; i += 500)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var batch = stockIds.Skip(i).Take(500).ToList();
                var parameters = string.Join(",", batch.Select(_ => "?"));

                // Lines are summed per stock in the database; a stock with no lines left after the
                // status filter produces no row at all.
                var sql = $@"
                SELECT stock_id, SUM(quantity) AS TotalQty
                FROM OrdersLine
                WHERE stock_id IN ({parameters})
                  AND NOT status IN (-1, 2)
                GROUP BY stock_id";

                try
                {
                    using var cmd = new OleDbCommand(sql, conn);
                    cmd.CommandTimeout = 60;
                    foreach (var id in batch)
                    {
                        cmd.Parameters.Add("?", OleDbType.Integer).Value = id;
                    }

                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        int stockId = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                        double qty = reader.IsDBNull(1) ? 0.0 : Convert.ToDouble(reader.GetValue(1));
                        // Zero sums are not stored; they and missing stocks both read back as 0
                        // through GetValueOrDefault in the caller.
                        if (stockId > 0 && qty != 0)
                        {
                            result[stockId] = qty;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged per batch and skipped, so IDs in a failed batch read as 0 rather than
                    // failing the page.
                    Logger.LogError(ex, "Error fetching OrdersLine quantities (table may not exist)");
                }
            }

            return result;
        }

        /// <summary>
        /// Gets summed customer special order quantities (excluding statuses -1 and 4) for multiple stock IDs.
        /// </summary>
        private static Dictionary<int, double> GetCsoQuantities(
            OleDbConnection conn,
            List<int> stockIds,
            CancellationToken cancellationToken)
        {
            var result = new Dictionary<int, double>();
            if (stockIds.Count == 0)
                return result;

            for (int i = 0; i < stockIds.Count; i += 500)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var batch = stockIds.Skip(i).Take(500).ToList();
                var parameters = string.Join(",", batch.Select(_ => "?"));

                // Same shape as the purchase-order query, against SpecialOrder with its own
                // excluded statuses.
                var sql = $@"
                SELECT stock_id, SUM(quantity) AS TotalQty
                FROM SpecialOrder
                WHERE stock_id IN ({parameters})
                  AND NOT status IN (-1, 4)
                GROUP BY stock_id";

                try
                {
                    using var cmd = new OleDbCommand(sql, conn);
                    cmd.CommandTimeout = 60;
                    foreach (var id in batch)
                    {
                        cmd.Parameters.Add("?", OleDbType.Integer).Value = id;
                    }

                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        int stockId = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                        double qty = reader.IsDBNull(1) ? 0.0 : Convert.ToDouble(reader.GetValue(1));
                        if (stockId > 0 && qty != 0)
                        {
                            result[stockId] = qty;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Error fetching SpecialOrder quantities (table may not exist)");
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the last sold price (sell_inc) for a specific stock ID from the latest sales docket,
        /// searching through recent.mdb and falling back to archive.mdb if not found.
        /// </summary>
        public static double? GetLastSoldPrice(string shopfrontId, int stockId, CancellationToken cancellationToken = default)
        {
            // A non-positive id returns null before any config or file access.
            if (stockId <= 0) return null;

            // Looked up here rather than through GetDbPath because both recent.mdb and archive.mdb
            // in the same folder are needed.
            var shopfront = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
            if (shopfront == null || string.IsNullOrWhiteSpace(shopfront.FolderPath))
            {
                throw new InvalidOperationException($"Shopfront '{shopfrontId}' not found in appsettings.json");
            }

            string dbPassword = GetDbPassword(shopfrontId);
            string recentMdbPath = Path.Combine(shopfront.FolderPath, "recent.mdb");
            // recent.mdb must exist, while archive.mdb is optional and silently skipped when
            // absent.
            if (!File.Exists(recentMdbPath))
            {
                throw new FileNotFoundException($"Database not found: {recentMdbPath}");
            }

            // 1. Try recent.mdb first
            var price = QueryLastSoldPrice(recentMdbPath, dbPassword, stockId, cancellationToken);
            if (price.HasValue) return price.Value;

            // 2. Try archive.mdb if it exists
            string archiveMdbPath = Path.Combine(shopfront.FolderPath, "archive.mdb");
            // The archive is queried only when recent.mdb has no SA or IV line for the stock. An
            // error while querying recent.mdb throws, so the archive is not tried in that case.
            if (File.Exists(archiveMdbPath))
            {
                price = QueryLastSoldPrice(archiveMdbPath, dbPassword, stockId, cancellationToken);
                if (price.HasValue) return price.Value;
            }

            return null;
        }

        private static double? QueryLastSoldPrice(string dbPath, string? dbPassword, int stockId, CancellationToken cancellationToken)
        {
            try
            {
                // Each database path gets its own pooled connection from OleDbConnectionManager,
                // disposed at the end of this method.
                using var pooled = OleDbConnectionManager.OpenConnection(dbPath, dbPassword, cancellationToken);
                var conn = pooled.Connection;

                // 'Last' means the highest DocketLine.line_id among SA and IV dockets, not the
                // latest docket date; the returned value is that line's stored sell_inc.
                const string sql = @"
                SELECT TOP 1 b.sell_inc
                FROM Docket AS a INNER JOIN DocketLine AS b ON a.docket_id = b.docket_id
                WHERE b.stock_id = ?
                  AND a.transaction IN ('SA','IV')
                ORDER BY b.line_id DESC";

                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add("?", OleDbType.Integer).Value = stockId;

                var result = cmd.ExecuteScalar();
                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToDouble(result);
                }
                return null;
            }
            catch (DatabaseBusyException)
            {
                // Busy errors pass through unlogged so callers can react to them; every other
                // error is logged with the file name and rethrown.
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Error fetching last sold price from {Path.GetFileName(dbPath)} for stock {stockId}");
                throw;
            }
        }

        /// <summary>
        /// Queries the GlobalSysInfo table to get the stock and customer custom field labels.
        /// </summary>
        public static (string? stock1, string? stock2, string? customer1, string? customer2, string? customer3) GetGlobalSysInfoAsync(string shopfrontId, CancellationToken cancellationToken = default)
        {
            var mdbPath = GetDbPath(shopfrontId);
            var dbPassword = GetDbPassword(shopfrontId);

            if (!File.Exists(mdbPath))
            {
                throw new FileNotFoundException("Database not found: " + mdbPath);
            }

            try
            {
                using var conn = new OleDbConnection(GetConnectionString(mdbPath, dbPassword));
                conn.Open();

                // Five keys in one query. A key missing from GlobalSysInfo comes back as null in
                // the tuple, while a present key with a null value comes back as an empty string.
                const string sql = "SELECT syskey, sysval FROM GlobalSysInfo WHERE syskey IN (?, ?, ?, ?, ?)";
                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add("?", OleDbType.VarWChar).Value = "stock1";
                cmd.Parameters.Add("?", OleDbType.VarWChar).Value = "stock2";
                cmd.Parameters.Add("?", OleDbType.VarWChar).Value = "customer1";
                cmd.Parameters.Add("?", OleDbType.VarWChar).Value = "customer2";
                cmd.Parameters.Add("?", OleDbType.VarWChar).Value = "customer3";

                // Uses the default case-sensitive comparer, so the lookups below only find rows
                // whose stored key is spelled exactly 'stock1', 'stock2', 'customer1', 'customer2'
                // or 'customer3'.
                var resultMap = new Dictionary<string, string>();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    string? key = reader.IsDBNull(0) ? null : reader.GetString(0);
                    string? val = reader.IsDBNull(1) ? null : reader.GetString(1);
                    if (!string.IsNullOrEmpty(key))
                    {
                        resultMap[key] = val ?? "";
                    }
                }

                return (
                    resultMap.GetValueOrDefault("stock1"),
                    resultMap.GetValueOrDefault("stock2"),
                    resultMap.GetValueOrDefault("customer1"),
                    resultMap.GetValueOrDefault("customer2"),
                    resultMap.GetValueOrDefault("customer3")
                );
            }
            catch (System.Exception ex)
            {
                // Once the file exists, any failure, including a missing table, is logged and
                // turned into five nulls rather than thrown; only configuration and missing-file
                // errors escape.
                Logger.LogError(ex, "Error retrieving GlobalSysInfo");
                return (null, null, null, null, null);
            }
        }

        /// <summary>
        /// Queries shopfront database config values: GlobalSysInfo keys (sales, reminder, auto charge settings),
        /// SysInfo key (version) and all TaxCodes rows.
        /// </summary>
        public static Model.ShopfrontConfig GetShopfrontConfigAsync(string shopfrontId, CancellationToken cancellationToken = default)
        {
            var result = new Model.ShopfrontConfig();
            string mdbPath = GetDbPath(shopfrontId);
            string? dbPassword = GetDbPassword(shopfrontId);

            if (!File.Exists(mdbPath))
            {
                throw new FileNotFoundException("Database not found: " + mdbPath);
            }

            try
            {
                using var conn = new OleDbConnection(GetConnectionString(mdbPath, dbPassword));
                conn.Open();

                // Each value is read with its own query. GetSysVal and GetSysInfoVal swallow
                // errors into null, so a missing key or table leaves that property null instead of
                // failing the whole config.
                result.SalesCustom = GetSysVal(conn, "sales");
                result.Reminder = GetSysVal(conn, "reminder");
                result.Version = GetSysInfoVal(conn, "version");
                // GetTaxCodes also swallows errors, returning whatever rows it read before the
                // failure.
                result.TaxCodes = GetTaxCodes(conn, cancellationToken);

                string? autoCharge = GetSysVal(conn, "AutoChargeSale");
                // Only 'True' in any case, or exactly '1', switch this on; 'Yes', '-1' or a
                // missing value leave it false.
                result.AutoChargeSale = string.Equals(autoCharge, "True", StringComparison.OrdinalIgnoreCase) || string.Equals(autoCharge, "1", StringComparison.Ordinal);

                string? stockStr = GetSysVal(conn, "AutoChargeSaleStock");
                // An unparsable or missing value leaves AutoChargeSaleStock at the ShopfrontConfig
                // default.
                if (int.TryParse(stockStr, out var stockId))
                {
                    result.AutoChargeSaleStock = stockId;
                }

                string? pctStr = GetSysVal(conn, "AutoChargeSalePercen");
                // double.TryParse uses the current culture's decimal separator; an unparsable or
                // missing value leaves AutoChargeSalePercent at its default.
                if (double.TryParse(pctStr, out var pct))
                {
                    result.AutoChargeSalePercent = pct;
                }
            }
            catch (System.Exception ex)
            {
                // Only errors that escape the helpers, such as a failed Open, arrive here; unlike
                // GetGlobalSysInfoAsync they are rethrown after logging.
                Logger.LogError(ex, "Error retrieving ShopfrontConfig");
                throw;
            }

            return result;
        }

        /// <summary>
        /// Reads one GlobalSysInfo value as text, or returns null when there is no row, the value
        /// is DBNull, or any error occurs.
        /// </summary>
        private static string? GetSysVal(OleDbConnection conn, string syskey)
        {
            try
            {
                const string sql = "SELECT sysval FROM GlobalSysInfo WHERE syskey = ?";
                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add("?", OleDbType.VarWChar).Value = syskey;
                var res = cmd.ExecuteScalar();
                return res == null || res == DBNull.Value ? null : res.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// The same lookup against SysInfo, with the same null-on-anything-wrong behaviour.
        /// </summary>
        private static string? GetSysInfoVal(OleDbConnection conn, string syskey)
        {
            try
            {
                const string sql = "SELECT sysval FROM SysInfo WHERE syskey = ?";
                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add("?", OleDbType.VarWChar).Value = syskey;
                var res = cmd.ExecuteScalar();
                return res == null || res == DBNull.Value ? null : res.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns every TaxCodes row, leaving nullable fields null rather than defaulted, unlike
        /// the dictionary form built by GetTaxCodesForPackageCalc.
        /// </summary>
        private static List<TaxCodeItem> GetTaxCodes(OleDbConnection conn, CancellationToken cancellationToken)
        {
            var results = new List<TaxCodeItem>();
            try
            {
                const string sql = @"SELECT code, export, description, percentage, tax_type, 
                         sales_ac, goods_ac, tax_id, date_modified 
                  FROM TaxCodes";
                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 30;
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    results.Add(new TaxCodeItem
                    {
                        Code = reader.IsDBNull(0) ? null : reader.GetValue(0)?.ToString(),
                        Export = reader.IsDBNull(1) ? null : reader.GetValue(1)?.ToString(),
                        Description = reader.IsDBNull(2) ? null : reader.GetValue(2)?.ToString(),
                        Percentage = reader.IsDBNull(3) ? null : Convert.ToDouble(reader.GetValue(3)),
                        TaxType = reader.IsDBNull(4) ? null : Convert.ToInt32(reader.GetValue(4)),
                        SalesAc = reader.IsDBNull(5) ? null : reader.GetValue(5)?.ToString(),
                        GoodsAc = reader.IsDBNull(6) ? null : reader.GetValue(6)?.ToString(),
                        TaxId = reader.IsDBNull(7) ? null : Convert.ToInt32(reader.GetValue(7)),
                        DateModified = reader.IsDBNull(8) ? null : Convert.ToDateTime(reader.GetValue(8))
                    });
                }
            }
            catch (System.Exception ex)
            {
                // Logged and swallowed: the list holds whatever rows were read before the failure.
                Logger.LogError(ex, "Error retrieving TaxCodes");
            }
            return results;
        }

        /// <summary>
        /// Fetches stock metadata (row count, min stock ID, max stock ID, ID-sum checksum).
        /// </summary>
        public static StockSyncMetadata GetStockSyncMetadata(string shopfrontId, CancellationToken cancellationToken = default)
        {
            var mdbPath = GetDbPath(shopfrontId);
            var dbPassword = GetDbPassword(shopfrontId);

            if (!File.Exists(mdbPath))
            {
                throw new FileNotFoundException("Database not found: " + mdbPath);
            }

            try
            {
                using var pooled = OleDbConnectionManager.OpenConnection(mdbPath, dbPassword, cancellationToken);
                var conn = pooled.Connection;

                int count = 0;
                int firstStockId = 0;
                int lastStockId = 0;

                // All three statistics filter on stock_id >= 0, so negative ids never count;
                // GetTotalStockCount and the full-sync count use the same filter.
                const string sqlStats = "SELECT COUNT(*) FROM Stock WHERE stock_id >= 0";
                using var cmdStats = new OleDbCommand(sqlStats, conn);
                cmdStats.CommandTimeout = 60;
                count = Convert.ToInt32(cmdStats.ExecuteScalar());

                // With no rows, min and max stay 0 and the MIN/MAX query is skipped.
                if (count > 0)
                {
                    const string sqlMinMax = "SELECT MIN(stock_id), MAX(stock_id) FROM Stock WHERE stock_id >= 0";
                    using var cmdMinMax = new OleDbCommand(sqlMinMax, conn);
                    cmdMinMax.CommandTimeout = 60;
                    using var readerMinMax = cmdMinMax.ExecuteReader();
                    if (readerMinMax.Read())
                    {
                        firstStockId = readerMinMax.IsDBNull(0) ? 0 : Convert.ToInt32(readerMinMax.GetValue(0));
                        lastStockId = readerMinMax.IsDBNull(1) ? 0 : Convert.ToInt32(readerMinMax.GetValue(1));
                    }
                }

                // Compute sum-of-all-ids checksum (accumulated as long)
                long idChecksum = 0;
                // Sum of ids accumulated here in a long: ids 3, 5 and 9 give Count 3, MinStockId
                // 3, MaxStockId 9 and IdChecksum 17. A caller can compare these figures with its
                // own copy and, on a mismatch, narrow the difference with GetStockIdsInRange.
                const string sqlIds = "SELECT stock_id FROM Stock WHERE stock_id >= 0";
                using var cmdIds = new OleDbCommand(sqlIds, conn);
                cmdIds.CommandTimeout = 120; // Allow longer time for full table scan
                using var readerIds = cmdIds.ExecuteReader();
                while (readerIds.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!readerIds.IsDBNull(0))
                    {
                        idChecksum += Convert.ToInt32(readerIds.GetValue(0));
                    }
                }

                return new StockSyncMetadata
                {
                    Count = count,
                    MinStockId = firstStockId,
                    MaxStockId = lastStockId,
                    IdChecksum = idChecksum
                };
            }
            catch (DatabaseBusyException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error during GetStockSyncMetadata");
                throw;
            }
        }

        /// <summary>
        /// Fetches stock IDs within [fromStockId, toStockId] inclusive.
        /// Used for server-side sum-of-IDs bisect when checksums don't match.
        /// </summary>
        public static List<int> GetStockIdsInRange(string shopfrontId, int fromStockId, int toStockId, CancellationToken cancellationToken = default)
        {
            var mdbPath = GetDbPath(shopfrontId);
            var dbPassword = GetDbPassword(shopfrontId);

            if (!File.Exists(mdbPath))
                throw new FileNotFoundException("Database not found: " + mdbPath);

            var ids = new List<int>();
            try
            {
                using var pooled = OleDbConnectionManager.OpenConnection(mdbPath, dbPassword, cancellationToken);
                var conn = pooled.Connection;

                // Both bounds are inclusive and there is no stock_id >= 0 filter here, so a range
                // starting below zero also returns negative ids.
                const string sql = "SELECT stock_id FROM Stock WHERE stock_id >= ? AND stock_id <= ? ORDER BY stock_id";
                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 60;
                cmd.Parameters.Add("?", OleDbType.Integer).Value = fromStockId;
                cmd.Parameters.Add("?", OleDbType.Integer).Value = toStockId;

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!reader.IsDBNull(0))
                        ids.Add(Convert.ToInt32(reader.GetValue(0)));
                }
                return ids;
            }
            catch (DatabaseBusyException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error during GetStockIdsInRange");
                throw;
            }
        }

        /// <summary>
        /// Fetches a page of full stock (delegates to shared row fetch + enrichment).
        /// </summary>
        public static (int totalCount, List<StockItem>? items) GetStockFullSyncAsync(
            string shopfrontId,
            int? afterStockId,
            int take,
            CancellationToken cancellationToken = default)
        {
            var mdbPath = GetDbPath(shopfrontId);
            var dbPassword = GetDbPassword(shopfrontId);

            if (!File.Exists(mdbPath))
            {
                throw new FileNotFoundException("Database not found: " + mdbPath);
            }

            int totalCount;
            List<StockItem>? items = null;

            try
            {
                using var pooled = OleDbConnectionManager.OpenConnection(mdbPath, dbPassword, cancellationToken);
                var conn = pooled.Connection;

                // Logged only after the pooled connection opened, so a busy or failed open leaves
                // no entry here.
                Logger.Log("Stock full sync: Opened connection to " + Path.GetFileName(mdbPath));

                // COUNT only
                const string countSql = "SELECT COUNT(*) FROM Stock WHERE stock_id >= 0";
                using (var countCmd = new OleDbCommand(countSql, conn))
                {
                    countCmd.CommandTimeout = 60;
                    // totalCount covers every stock_id >= 0, not only the rows after the cursor.
                    // The next page is read by passing this page's last StockId as afterStockId,
                    // because the query selects stock_id greater than it, in id order.
                    totalCount = Convert.ToInt32(countCmd.ExecuteScalar());
                    // A null afterStockId becomes -1 inside the cursor query, so the first page
                    // starts at stock id 0; take outside 1 to 100000 throws
                    // ArgumentOutOfRangeException.
                    items = GetStockItemsWithCursor(conn, afterStockId, take, cancellationToken);
                    // Last-sale text and pricing rules depend only on StockId, so they can run
                    // before the package step.
                    EnrichStockItemsWithLastSaleDate(conn, items, cancellationToken);
                    EnrichStockItemsWithPricingRules(conn, items, cancellationToken);
                    // The order below matters: this step sets IsPackage and the package
                    // SellInc/CostInc before Prices (which skips packages), PricingGrades (which
                    // uses the package totals) and Promotions (which skips packages and reads the
                    // SellInc filled by Prices).
                    EnrichStockItemsWithPackageDetails(conn, items, cancellationToken);
                    EnrichStockItemsWithPrices(conn, items, cancellationToken);
                    EnrichStockItemsWithPricingGrades(conn, items, cancellationToken);
                    EnrichStockItemsWithPromotions(conn, items, cancellationToken);
                    EnrichStockItemsWithSerialNumbers(conn, items, cancellationToken);
                    EnrichStockItemsWithOrderQuantities(conn, items, cancellationToken);
                }
            }
            catch (DatabaseBusyException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error during GetStockFullSyncAsync");
                throw;
            }

            return (totalCount, items);
        }

        public static (int totalCount, List<StockItem>? items) GetStockDeltaSyncAsync(
            string shopfrontId,
            DateTime sinceDate,
            int? afterStockId = null,
            int? take = null,
            CancellationToken cancellationToken = default)
        {
            var mdbPath = GetDbPath(shopfrontId);
            var dbPassword = GetDbPassword(shopfrontId);

            if (!File.Exists(mdbPath))
            {
                throw new FileNotFoundException("Database not found: " + mdbPath);
            }

            int totalCount;
            List<StockItem>? items = null;

            try
            {
                using var pooled = OleDbConnectionManager.OpenConnection(mdbPath, dbPassword, cancellationToken);
                var conn = pooled.Connection;

                // Fast path: check if global/category pricing tables changed after sinceDate
                if (HasGlobalTableChanges(conn, sinceDate, cancellationToken))
                {
                    /*
                     * Global pricing table changed (Pricing_Categories, Pricing_Global,
                     * Promotions, or Promotion_Items). This can affect any item's pricing
                     * even if the item itself wasn't modified. Fall back to full fetch.
                     */
                    totalCount = GetTotalStockCount(conn, cancellationToken);
                    // The full fallback keeps afterStockId paging but ignores sinceDate; a take
                    // that is null or outside 1 to 100000 becomes 100000.
                    items = GetAllStockItemsWithCursor(conn, afterStockId, take, cancellationToken);
                }
                else
                {
                    // The delta count ignores afterStockId, so it is the total number of changed
                    // items, not the number remaining after the cursor.
                    totalCount = GetChangedStockItemsCount(conn, sinceDate, cancellationToken);
                    items = GetChangedStockItems(conn, sinceDate, afterStockId, take, cancellationToken);
                }

                // Same enrichment chain, in the same order, as the full sync, applied to whichever
                // list was chosen above.
                EnrichStockItemsWithLastSaleDate(conn, items, cancellationToken);
                EnrichStockItemsWithPricingRules(conn, items, cancellationToken);
                EnrichStockItemsWithPackageDetails(conn, items, cancellationToken);
                EnrichStockItemsWithPrices(conn, items, cancellationToken);
                EnrichStockItemsWithPricingGrades(conn, items, cancellationToken);
                EnrichStockItemsWithPromotions(conn, items, cancellationToken);
                EnrichStockItemsWithSerialNumbers(conn, items, cancellationToken);
                EnrichStockItemsWithOrderQuantities(conn, items, cancellationToken);
            }
            catch (DatabaseBusyException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error during GetStockDeltaSyncAsync");
                throw;
            }

            return (totalCount, items);
        }

        /// <summary>Updates stock item fields in the MDB. Returns (updated, notFound, skipped).</summary>
        public static (int updated, int notFound, int skipped) UpdateStockAsync(
            string shopfrontId,
            List<(int stockId, string? description, double? sell, string? custom1, string? custom2, string? longDesc, DateTime? dateModified, PricingRules? pricingRules)> updates,
            CancellationToken cancellationToken = default)
        {
            if (updates == null || updates.Count == 0) return (0, 0, 0);

            var mdbPath = GetDbPath(shopfrontId);
            var dbPassword = GetDbPassword(shopfrontId);
            if (!File.Exists(mdbPath)) throw new FileNotFoundException("Database not found: " + mdbPath);

            int updated = 0, notFound = 0, skipped = 0;
            try
            {
                using var pooled = OleDbConnectionManager.OpenConnection(mdbPath, dbPassword, cancellationToken);
                var conn = pooled.Connection;
                // One transaction for all updates: any exception rolls back every row, including
                // rows whose statements had already succeeded.
                using var tx = conn.BeginTransaction();
                try
                {
                    // Commands are prepared once with typed positional parameters, and only their
                    // Values change per item. Each Add order must stay in step with the '?' order
                    // in its SQL string.
                    const string sql = @"UPDATE Stock SET description = ?, sell = ?, custom1 = ?, custom2 = ?, longdesc = ?, date_modified = ? WHERE stock_id = ?";
                    using var cmd = new OleDbCommand(sql, conn, tx);
                    cmd.CommandTimeout = 30;
                    var pDesc = cmd.Parameters.Add("?", OleDbType.VarWChar);
                    var pSell = cmd.Parameters.Add("?", OleDbType.Double);
                    var pC1 = cmd.Parameters.Add("?", OleDbType.VarWChar);
                    var pC2 = cmd.Parameters.Add("?", OleDbType.VarWChar);
                    var pLongDesc = cmd.Parameters.Add("?", OleDbType.LongVarWChar);
                    var pDate = cmd.Parameters.Add("?", OleDbType.Date);
                    var pStockId = cmd.Parameters.Add("?", OleDbType.Integer);

                    const string sqlPricing = @"UPDATE Pricing_Stock SET DefaultRule = ?, RuleA = ?, RuleB = ?, RuleC = ?, RuleD = ?, DefaultValue = ?, ValueA = ?, ValueB = ?, ValueC = ?, ValueD = ?, date_modified = ? WHERE stock_id = ?";
                    using var cmdPricing = new OleDbCommand(sqlPricing, conn, tx);
                    var pR0 = cmdPricing.Parameters.Add("?", OleDbType.Integer);
                    var pR1 = cmdPricing.Parameters.Add("?", OleDbType.Integer);
                    var pR2 = cmdPricing.Parameters.Add("?", OleDbType.Integer);
                    var pR3 = cmdPricing.Parameters.Add("?", OleDbType.Integer);
                    var pR4 = cmdPricing.Parameters.Add("?", OleDbType.Integer);
                    var pV0 = cmdPricing.Parameters.Add("?", OleDbType.Double);
                    var pV1 = cmdPricing.Parameters.Add("?", OleDbType.Double);
                    var pV2 = cmdPricing.Parameters.Add("?", OleDbType.Double);
                    var pV3 = cmdPricing.Parameters.Add("?", OleDbType.Double);
                    var pV4 = cmdPricing.Parameters.Add("?", OleDbType.Double);
                    var pDateP = cmdPricing.Parameters.Add("?", OleDbType.Date);
                    var pIdP = cmdPricing.Parameters.Add("?", OleDbType.Integer);

                    // The insert lists stock_id first, whereas the pricing UPDATE binds it last,
                    // so the two parameter sets are not interchangeable.
                    const string sqlInsertPricing = @"INSERT INTO Pricing_Stock (stock_id, DefaultRule, RuleA, RuleB, RuleC, RuleD, DefaultValue, ValueA, ValueB, ValueC, ValueD, date_modified) VALUES (?,?,?,?,?,?,?,?,?,?,?,?)";
                    using var cmdInsert = new OleDbCommand(sqlInsertPricing, conn, tx);
                    var pInsertIdP = cmdInsert.Parameters.Add("?", OleDbType.Integer);
                    var pInsertR0 = cmdInsert.Parameters.Add("?", OleDbType.Integer);
                    var pInsertR1 = cmdInsert.Parameters.Add("?", OleDbType.Integer);
                    var pInsertR2 = cmdInsert.Parameters.Add("?", OleDbType.Integer);
                    var pInsertR3 = cmdInsert.Parameters.Add("?", OleDbType.Integer);
                    var pInsertR4 = cmdInsert.Parameters.Add("?", OleDbType.Integer);
                    var pInsertV0 = cmdInsert.Parameters.Add("?", OleDbType.Double);
                    var pInsertV1 = cmdInsert.Parameters.Add("?", OleDbType.Double);
                    var pInsertV2 = cmdInsert.Parameters.Add("?", OleDbType.Double);
                    var pInsertV3 = cmdInsert.Parameters.Add("?", OleDbType.Double);
                    var pInsertV4 = cmdInsert.Parameters.Add("?", OleDbType.Double);
                    var pInsertDateP = cmdInsert.Parameters.Add("?", OleDbType.Date);

                    foreach (var (stockId, description, sell, custom1, custom2, longDesc, dateModified, rules) in updates)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // A non-positive id counts as skipped and gets neither the Stock update
                        // nor any pricing write.
                        if (stockId <= 0) { skipped++; continue; }
                        // Null description, sell and longdesc write DBNull, clearing those
                        // columns, while null custom1 and custom2 write an empty string instead.
                        pDesc.Value = description ?? (object)DBNull.Value;
                        pSell.Value = sell ?? (object)DBNull.Value;
                        pC1.Value = custom1 ?? string.Empty;
                        pC2.Value = custom2 ?? string.Empty;
                        pLongDesc.Value = longDesc ?? (object)DBNull.Value;
                        // A missing date falls back to the local now. Either way date_modified
                        // changes, which makes the item qualify for the next delta sync.
                        pDate.Value = dateModified ?? DateTime.Now;
                        pStockId.Value = stockId;
                        int n = cmd.ExecuteNonQuery();
                        // An update that matches no row counts as notFound, and otherwise updated
                        // grows by the rows affected. The pricing block below runs in both cases.
                        if (n > 0) updated += n; else notFound++;

                        // Pricing is an upsert: an UPDATE by stock_id runs first, and when it
                        // touches no row the same values are inserted.
                        if (rules != null)
                        {
                            pR0.Value = rules.DefaultRule;
                            pR1.Value = rules.RuleA;
                            pR2.Value = rules.RuleB;
                            pR3.Value = rules.RuleC;
                            pR4.Value = rules.RuleD;

                            pV0.Value = rules.DefaultValue;
                            pV1.Value = rules.ValueA;
                            pV2.Value = rules.ValueB;
                            pV3.Value = rules.ValueC;
                            pV4.Value = rules.ValueD;

                            pDateP.Value = rules.DateModified ?? DateTime.Now;
                            pIdP.Value = stockId;
                            int updatedPricing = cmdPricing.ExecuteNonQuery();

                            if (updatedPricing == 0)
                            {
                                // INSERT if row doesn't exist
                                pInsertIdP.Value = stockId;
                                pInsertR0.Value = rules.DefaultRule;
                                pInsertR1.Value = rules.RuleA;
                                pInsertR2.Value = rules.RuleB;
                                pInsertR3.Value = rules.RuleC;
                                pInsertR4.Value = rules.RuleD;
                                pInsertV0.Value = rules.DefaultValue;
                                pInsertV1.Value = rules.ValueA;
                                pInsertV2.Value = rules.ValueB;
                                pInsertV3.Value = rules.ValueC;
                                pInsertV4.Value = rules.ValueD;
                                pInsertDateP.Value = rules.DateModified ?? DateTime.Now;
                                cmdInsert.ExecuteNonQuery();
                            }
                        }
                    }
                    // Commit happens only after every item has been processed; the return inside
                    // the try means counts are reported only for a committed batch.
                    tx.Commit();
                    return (updated, notFound, skipped);
                }
                catch { tx.Rollback(); throw; }
            }
            catch (DatabaseBusyException) { throw; }
            catch (Exception ex) { Logger.LogError(ex, "Error during Stock Update"); throw; }
        }

        /// <summary>Updates picture_file_name in the Stock table for a specific stock id.</summary>
        public static bool UpdateStockPictureAsync(string shopfrontId, int stockId, string pictureFileName, CancellationToken cancellationToken = default)
        {
            // Returns false without touching the database for a non-positive id, and also returns
            // false when no Stock row matched.
            if (stockId <= 0) return false;
            var mdbPath = GetDbPath(shopfrontId);
            var dbPassword = GetDbPassword(shopfrontId);
            if (!File.Exists(mdbPath)) throw new FileNotFoundException("Database not found: " + mdbPath);

            try
            {
                using var pooled = OleDbConnectionManager.OpenConnection(mdbPath, dbPassword, cancellationToken);
                var conn = pooled.Connection;
                // date_modified is set to now so the delta sync's Stock.date_modified test picks
                // the item up. This single statement runs without an explicit transaction.
                const string sql = @"UPDATE Stock SET picture_file_name = ?, date_modified = ? WHERE stock_id = ?";
                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add("?", OleDbType.VarWChar).Value = pictureFileName;
                cmd.Parameters.Add("?", OleDbType.Date).Value = DateTime.Now;
                cmd.Parameters.Add("?", OleDbType.Integer).Value = stockId;
                int rows = cmd.ExecuteNonQuery();
                return rows > 0;
            }
            catch (DatabaseBusyException) { throw; }
            catch (Exception ex) { Logger.LogError(ex, "Error during Picture Upload"); throw; }
        }

        /// <summary>Gets audit transaction records for stock items since a given date.</summary>
        public static List<AuditItem> GetAuditRecordsAsync(string shopfrontId, List<int> stockIds, DateTime sinceDate, CancellationToken cancellationToken = default)
        {
            var results = new List<AuditItem>();
            // A blank shopfront or a null or empty list returns an empty list before any config
            // lookup.
            if (string.IsNullOrWhiteSpace(shopfrontId) || stockIds == null || stockIds.Count == 0) return results;

            var mdbPath = GetDbPath(shopfrontId);
            var dbPassword = GetDbPassword(shopfrontId);
            if (!File.Exists(mdbPath)) throw new FileNotFoundException("Database not found: " + mdbPath);

            try
            {
                // Non-positive ids are removed and duplicates collapsed, so [5, 5, 0, 7] becomes
                // [5, 7].
                var validIds = stockIds.Where(id => id > 0).Distinct().ToList();
                if (validIds.Count == 0) return results;

                using var pooled = OleDbConnectionManager.OpenConnection(mdbPath, dbPassword, cancellationToken);
                var conn = pooled.Connection;

                // 200 ids per batch, each bound after the date parameter.
                for (int i = 0; i < validIds.Count; i += 200)
                {
                    var batch = validIds.Skip(i).Take(200).ToList();
                    var placeholders = string.Join(",", batch.Select(_ => "?"));
                    var sql = $@"
                        SELECT audit_date, tran_type, source_id, stock_id, movement
                        FROM Audit
                        WHERE audit_date >= ?
                          AND stock_id IN ({placeholders})
                        ORDER BY audit_date DESC";

                    using var cmd = new OleDbCommand(sql, conn);
                    cmd.CommandTimeout = 30;
                    // The date parameter comes first because its '?' precedes the IN list in the
                    // SQL; the ids that follow are bound as Double.
                    cmd.Parameters.Add("?", OleDbType.Date).Value = sinceDate;
                    foreach (var id in batch)
                    {
                        cmd.Parameters.Add("?", OleDbType.Double).Value = id;
                    }

                    using var reader = cmd.ExecuteReader();
                    // Ordinals are resolved once per batch reader rather than per row.
                    int ordDate = reader.GetOrdinal("audit_date");
                    int ordType = reader.GetOrdinal("tran_type");
                    int ordSource = reader.GetOrdinal("source_id");
                    int ordStock = reader.GetOrdinal("stock_id");
                    int ordMov = reader.GetOrdinal("movement");

                    while (reader.Read())
                    {
                        // A null audit_date becomes MinValue here and then an empty AuditDate
                        // string below.
                        DateTime dt = reader.IsDBNull(ordDate) ? DateTime.MinValue : Convert.ToDateTime(reader.GetValue(ordDate));

                        results.Add(new AuditItem
                        {
                            AuditDate = dt == DateTime.MinValue ? "" : dt.ToString("yyyy-MM-ddTHH:mm:ss.ffffff"),
                            TranType = reader.IsDBNull(ordType) ? "" : reader.GetValue(ordType).ToString() ?? "",
                            SourceId = reader.IsDBNull(ordSource) ? 0 : Convert.ToInt32(reader.GetValue(ordSource)),
                            StockId = reader.IsDBNull(ordStock) ? 0 : Convert.ToInt32(reader.GetValue(ordStock)),
                            Movement = reader.IsDBNull(ordMov) ? 0.0 : Convert.ToDouble(reader.GetValue(ordMov))
                        });
                    }
                }
            }
            catch (DatabaseBusyException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error during GetAuditRecordsAsync");
                throw;
            }

            // Each batch is ordered by the database on its own, so the combined list is re-sorted
            // by parsing AuditDate back. Empty dates parse as MinValue and end up last.
            return results.OrderByDescending(x => DateTime.TryParse(x.AuditDate, out var d) ? d : DateTime.MinValue).ToList();
        }

        /// <summary>Inserts stocktake counts into the Stocktake table.</summary>
        /// <returns>(inserted, skipped)</returns>
        public static (int inserted, int skipped) InsertStocktakeAsync(
            string shopfrontId,
            List<StocktakeCommitItem> items,
            CancellationToken cancellationToken = default)
        {
            if (items == null || items.Count == 0) return (0, 0);

            var mdbPath = GetDbPath(shopfrontId);
            var dbPassword = GetDbPassword(shopfrontId);
            if (!File.Exists(mdbPath)) throw new FileNotFoundException("Database not found: " + mdbPath);

            try
            {
                int inserted = 0, skipped = 0;
                using var conn = new OleDbConnection(GetConnectionString(mdbPath, dbPassword));
                conn.Open();
                using var tx = conn.BeginTransaction();
                try
                {
                    const string sql = @"INSERT INTO Stocktake (stocktake_date, stock_id, quantity, date_modified) VALUES (?,?,?,?)";
                    using var cmd = new OleDbCommand(sql, conn, tx);
                    cmd.CommandTimeout = 30;
                    var pDate = cmd.Parameters.Add("?", OleDbType.Date);
                    // stock_id is bound as Double, matching how this command writes it.
                    var pId = cmd.Parameters.Add("?", OleDbType.Double);
                    var pQty = cmd.Parameters.Add("?", OleDbType.Double);
                    var pMod = cmd.Parameters.Add("?", OleDbType.Date);
                    foreach (var item in items)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // A non-positive id is counted as skipped and nothing is inserted for it.
                        if (item.StockId <= 0) { skipped++; continue; }
                        // A missing date uses now, and fractional seconds are dropped, so
                        // 10:15:30.750 becomes 10:15:30; the same value goes into both
                        // stocktake_date and date_modified.
                        var date = item.StocktakeDate ?? DateTime.Now;
                        var truncatedDate = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second);
                        pDate.Value = truncatedDate;
                        pMod.Value = truncatedDate;
                        pId.Value = (double)item.StockId;
                        pQty.Value = item.Quantity;
                        // inserted sums the affected-row counts, so it reflects rows actually
                        // written inside the transaction.
                        inserted += cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                    return (inserted, skipped);
                }
                catch { tx.Rollback(); throw; }
            }
            catch (Exception ex) { Logger.LogError(ex, "Error during Stocktake"); throw; }
        }

        /// <summary>
        /// Gets stock transaction activity using parameterized queries.
        /// </summary>
        public static List<StockActivityItem> GetStockActivity(string shopfrontId, int stockId, CancellationToken cancellationToken = default)
        {
            var results = new List<StockActivityItem>();
            if (stockId <= 0) return results;

            var mdbPath = GetDbPath(shopfrontId);
            var dbPassword = GetDbPassword(shopfrontId);
            if (!File.Exists(mdbPath)) throw new FileNotFoundException("Database not found: " + mdbPath);

            try
            {
                using var pooled = OleDbConnectionManager.OpenConnection(mdbPath, dbPassword, cancellationToken);
                // Nine lookups follow, each contributing at most one entry: the most recent
                // document by highest id containing the stock. A category with no match or a
                // failed query adds nothing, so results holds between 0 and 9 entries in this
                // fixed order.
                var conn = pooled.Connection;

                // 1. Sales/Invoices (Docket and DocketLine)
                AddActivity(GetDocketActivity(conn, stockId, "SA", "Sale", cancellationToken), results);
                AddActivity(GetDocketActivity(conn, stockId, "IV", "Account Sale", cancellationToken), results);

                // 2. Sales Orders (SalesOrder and SalesOrderLine) - Status 0 is Pending
                AddActivity(GetSalesOrderActivity(conn, stockId, "SO", 0, "Sales Order (Pending)", cancellationToken), results);

                // 3. Quotes (SalesOrder and SalesOrderLine) - Status 3 is Active
                AddActivity(GetSalesOrderActivity(conn, stockId, "QU", 3, "Quote (Active)", cancellationToken), results);

                // 4. Lay-bys (Layby and LaybyLine) - closed = False
                AddActivity(GetLaybyActivity(conn, stockId, cancellationToken), results);

                // 5. Goods Received (Goods and GoodsLine)
                AddActivity(GetGoodsActivity(conn, stockId, cancellationToken), results);

                // 6. Returns (Returns and ReturnsLine)
                AddActivity(GetReturnsActivity(conn, stockId, cancellationToken), results);

                // 7. Purchase Orders (Orders and OrdersLine) - All statuses
                AddActivity(GetPurchaseOrderActivity(conn, stockId, cancellationToken), results);

                // 8. Customer Special Orders (SpecialOrder) - Status 0 (Pending) or 2 (Backorder)
                AddActivity(GetSpecialOrderActivity(conn, stockId, cancellationToken), results);

                return results;
            }
            catch (DatabaseBusyException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error during GetStockActivity");
                throw;
            }
        }

        /// <summary>
        /// Drops the null that each lookup returns when it finds nothing or fails.
        /// </summary>
        private static void AddActivity(StockActivityItem? item, List<StockActivityItem> list)
        {
            if (item != null)
            {
                list.Add(item);
            }
        }

        private static StockActivityItem? GetDocketActivity(OleDbConnection conn, int stockId, string transactionType, string transactionDesc, CancellationToken cancellationToken)
        {
            try
            {
                // GROUP BY per docket sums all of this stock's lines on that docket, and TOP 1
                // with ORDER BY docket_id DESC keeps the newest docket by id, not by date.
                const string sql = @"
                SELECT TOP 1
                    b.stock_id,
                    a.transaction,
                    a.docket_id AS TranId,
                    a.docket_date AS LastDate,
                    SUM(b.quantity) AS qty
                FROM Docket AS a 
                INNER JOIN DocketLine AS b ON a.docket_id = b.docket_id
                WHERE b.stock_id = ? AND a.transaction = ?
                GROUP BY b.stock_id, a.transaction, a.docket_id, a.docket_date
                ORDER BY a.docket_id DESC";

                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add("?", OleDbType.Integer).Value = stockId;
                cmd.Parameters.Add("?", OleDbType.VarWChar).Value = transactionType;

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    return new StockActivityItem
                    {
                        StockId = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0)),
                        Transaction = reader.IsDBNull(1) ? null : reader.GetValue(1)?.ToString(),
                        TransactionDesc = transactionDesc,
                        TranId = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2)),
                        LastDate = reader.IsDBNull(3) ? null : Convert.ToDateTime(reader.GetValue(3)),
                        Quantity = reader.IsDBNull(4) ? 0.0 : Convert.ToDouble(reader.GetValue(4))
                    };
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as no activity, so one missing table does not
                // hide the other categories.
                Logger.LogError(ex, $"Error fetching {transactionDesc} activity for stock {stockId}");
            }
            return null;
        }

        private static StockActivityItem? GetSalesOrderActivity(OleDbConnection conn, int stockId, string transactionType, int status, string transactionDesc, CancellationToken cancellationToken)
        {
            try
            {
                // Filtered by both transaction code and status, so the SO and QU calls share this
                // query with different status values.
                const string sql = @"
                SELECT TOP 1
                    b.stock_id,
                    a.transaction,
                    a.salesorder_id AS TranId,
                    a.salesorder_date AS LastDate,
                    SUM(b.quantity) AS qty
                FROM SalesOrder AS a 
                INNER JOIN SalesOrderLine AS b ON a.salesorder_id = b.salesorder_id
                WHERE b.stock_id = ? AND a.transaction = ? AND a.status = ?
                GROUP BY b.stock_id, a.transaction, a.salesorder_id, a.salesorder_date
                ORDER BY a.salesorder_id DESC";

                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add("?", OleDbType.Integer).Value = stockId;
                cmd.Parameters.Add("?", OleDbType.VarWChar).Value = transactionType;
                cmd.Parameters.Add("?", OleDbType.Integer).Value = status;

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    return new StockActivityItem
                    {
                        StockId = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0)),
                        Transaction = reader.IsDBNull(1) ? null : reader.GetValue(1)?.ToString(),
                        TransactionDesc = transactionDesc,
                        TranId = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2)),
                        LastDate = reader.IsDBNull(3) ? null : Convert.ToDateTime(reader.GetValue(3)),
                        Quantity = reader.IsDBNull(4) ? 0.0 : Convert.ToDouble(reader.GetValue(4))
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Error fetching {transactionDesc} activity for stock {stockId}");
            }
            return null;
        }

        private static StockActivityItem? GetLaybyActivity(OleDbConnection conn, int stockId, CancellationToken cancellationToken)
        {
            try
            {
                // a.closed = 0 keeps open lay-bys only, since Access stores Yes as -1 and No as 0.
                const string sql = @"
                SELECT TOP 1
                    b.stock_id,
                    a.layby_id AS TranId,
                    a.layby_date AS LastDate,
                    SUM(b.quantity) AS qty
                FROM Layby AS a 
                INNER JOIN LaybyLine AS b ON a.layby_id = b.layby_id
                WHERE b.stock_id = ? AND a.closed = 0
                GROUP BY b.stock_id, a.layby_id, a.layby_date
                ORDER BY a.layby_id DESC";

                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add("?", OleDbType.Integer).Value = stockId;

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    return new StockActivityItem
                    {
                        StockId = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0)),
                        Transaction = "LB",
                        TransactionDesc = "Lay-by (Open)",
                        TranId = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1)),
                        LastDate = reader.IsDBNull(2) ? null : Convert.ToDateTime(reader.GetValue(2)),
                        Quantity = reader.IsDBNull(3) ? 0.0 : Convert.ToDouble(reader.GetValue(3))
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Error fetching Lay-by activity for stock {stockId}");
            }
            return null;
        }

        private static StockActivityItem? GetGoodsActivity(OleDbConnection conn, int stockId, CancellationToken cancellationToken)
        {
            try
            {
                // No status filter: the newest goods-received document for the stock is returned
                // whatever its state.
                const string sql = @"
                SELECT TOP 1
                    b.stock_id,
                    a.goods_id AS TranId,
                    a.goods_date AS LastDate,
                    SUM(b.quantity) AS qty
                FROM Goods AS a 
                INNER JOIN GoodsLine AS b ON a.goods_id = b.goods_id
                WHERE b.stock_id = ?
                GROUP BY b.stock_id, a.goods_id, a.goods_date
                ORDER BY a.goods_id DESC";

                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add("?", OleDbType.Integer).Value = stockId;

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    return new StockActivityItem
                    {
                        StockId = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0)),
                        Transaction = "GR",
                        TransactionDesc = "Goods Received",
                        TranId = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1)),
                        LastDate = reader.IsDBNull(2) ? null : Convert.ToDateTime(reader.GetValue(2)),
                        Quantity = reader.IsDBNull(3) ? 0.0 : Convert.ToDouble(reader.GetValue(3))
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Error fetching Goods Received activity for stock {stockId}");
            }
            return null;
        }

        private static StockActivityItem? GetReturnsActivity(OleDbConnection conn, int stockId, CancellationToken cancellationToken)
        {
            try
            {
                const string sql = @"
                SELECT TOP 1
                    b.stock_id,
                    a.returns_id AS TranId,
                    a.returns_date AS LastDate,
                    SUM(b.quantity) AS qty
                FROM Returns AS a 
                INNER JOIN ReturnsLine AS b ON a.returns_id = b.returns_id
                WHERE b.stock_id = ?
                GROUP BY b.stock_id, a.returns_id, a.returns_date
                ORDER BY a.returns_id DESC";

                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add("?", OleDbType.Integer).Value = stockId;

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    return new StockActivityItem
                    {
                        StockId = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0)),
                        Transaction = "RG",
                        TransactionDesc = "Returned Goods",
                        TranId = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1)),
                        LastDate = reader.IsDBNull(2) ? null : Convert.ToDateTime(reader.GetValue(2)),
                        Quantity = reader.IsDBNull(3) ? 0.0 : Convert.ToDouble(reader.GetValue(3))
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Error fetching Returned Goods activity for stock {stockId}");
            }
            return null;
        }

        private static StockActivityItem? GetPurchaseOrderActivity(OleDbConnection conn, int stockId, CancellationToken cancellationToken)
        {
            try
            {
                // No status filter either, so the newest purchase order of any status is reported.
                const string sql = @"
                SELECT TOP 1
                    b.stock_id,
                    a.order_id AS TranId,
                    a.order_date AS LastDate,
                    SUM(b.quantity) AS qty
                FROM Orders AS a 
                INNER JOIN OrdersLine AS b ON a.order_id = b.order_id
                WHERE b.stock_id = ?
                GROUP BY b.stock_id, a.order_id, a.order_date
                ORDER BY a.order_id DESC";

                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add("?", OleDbType.Integer).Value = stockId;

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    return new StockActivityItem
                    {
                        StockId = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0)),
                        Transaction = "PO",
                        TransactionDesc = "Purchase Order",
                        TranId = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1)),
                        LastDate = reader.IsDBNull(2) ? null : Convert.ToDateTime(reader.GetValue(2)),
                        Quantity = reader.IsDBNull(3) ? 0.0 : Convert.ToDouble(reader.GetValue(3))
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Error fetching Purchase Order activity for stock {stockId}");
            }
            return null;
        }

        private static StockActivityItem? GetSpecialOrderActivity(OleDbConnection conn, int stockId, CancellationToken cancellationToken)
        {
            try
            {
                // SpecialOrder holds the stock on each row, so there is no line table; grouping by
                // special_id and order_date sums quantity across rows sharing one special_id.
                const string sql = @"
                SELECT TOP 1
                    a.stock_id,
                    a.special_id AS TranId,
                    a.order_date AS LastDate,
                    SUM(a.quantity) AS qty
                FROM SpecialOrder AS a
                WHERE a.stock_id = ? AND a.status IN (0, 2)
                GROUP BY a.stock_id, a.special_id, a.order_date
                ORDER BY a.special_id DESC";

                using var cmd = new OleDbCommand(sql, conn);
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add("?", OleDbType.Integer).Value = stockId;

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    return new StockActivityItem
                    {
                        StockId = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0)),
                        Transaction = "CSO",
                        TransactionDesc = "Customer Special Order (Pending/Backorder)",
                        TranId = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1)),
                        LastDate = reader.IsDBNull(2) ? null : Convert.ToDateTime(reader.GetValue(2)),
                        Quantity = reader.IsDBNull(3) ? 0.0 : Convert.ToDouble(reader.GetValue(3))
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Error fetching Customer Special Order activity for stock {stockId}");
            }
            return null;
        }

        /// <summary>
        /// Column ordinals of the stock queries, cached once per reader instead of looked up per row.
        /// </summary>
        private sealed class ColumnOrdinals
        {
            /// <summary>
            /// Each field holds the reader ordinal for that column, or -1 when the column is
            /// absent; the Get* readers treat -1 as no value.
            /// </summary>
            public int StockId, Barcode, Description, DeptName, DeptId;
            public int Custom1, Custom2, Cat1, Cat2, Cat3, Supplier;
            public int Cost, Sell;
            public int Inactive, AllowFractions, AllowRenaming, Package, LongDesc;
            public int GoodsTax, SalesTax, Quantity, LaybyQty, SalesOrderQty;
            public int DateCreated;
            public int TrackSerial, StaticQuantity, OrderThreshold, OrderQuantity;
            public int DateModified, Freight, TareWeight, UnitOfMeasure, Weighted;
            public int PictureFileName, SalesPrompt;
        }

        // Get stock items with cursor pagination
        private static List<StockItem> GetStockItemsWithCursor(OleDbConnection conn, int? afterStockId, int take, CancellationToken cancellationToken)
        {
            // take outside 1 to 100000 throws here, whereas GetAllStockItemsWithCursor clamps the
            // same input to 100000 instead.
            if (take <= 0 || take > 100000)
                throw new ArgumentOutOfRangeException(nameof(take), "Take must be between 1 and 100000");

            var results = new List<StockItem>(take); // Pre-allocate exact size
            // The nested LEFT JOINs use Access's parenthesised join syntax, and the WHERE keeps
            // joined rows whose category_level is 3 or null. TOP is written into the text because
            // take is an already-validated int.
            var sql = $@"
            SELECT TOP {take}
                Stock.stock_id, Stock.Barcode, Stock.description,
                Departments.dept_name, Departments.dept_id, 
                Stock.custom1, Stock.custom2, Stock.cat1, Stock.cat2, 
                CategoryValues.description AS cat3, Supplier.supplier,
                Stock.cost, Stock.sell, Stock.inactive,
                Stock.allow_fractions, Stock.allow_renaming, Stock.package, Stock.longdesc,
                Stock.goods_tax, Stock.sales_tax, Stock.quantity,
                Stock.layby_qty, Stock.salesorder_qty, Stock.date_created,
                Stock.track_serial, Stock.static_quantity, Stock.order_threshold,
                Stock.order_quantity, Stock.date_modified, Stock.freight,
                Stock.tare_weight, Stock.unitof_measure, Stock.weighted,
                Stock.picture_file_name, Stock.sales_prompt
            FROM (((Stock
                LEFT JOIN Departments ON Stock.dept_id = Departments.dept_id)
                LEFT JOIN Supplier ON Stock.supplier_id = Supplier.supplier_id) 
                LEFT JOIN CategorisedStock ON Stock.stock_id = CategorisedStock.stock_id) 
                LEFT JOIN CategoryValues ON CategorisedStock.catvalue_id = CategoryValues.catvalue_id
            WHERE (CategorisedStock.category_level = 3 OR CategorisedStock.category_level IS NULL)
              AND Stock.stock_id > ?
            ORDER BY Stock.stock_id";

            using var cmd = new OleDbCommand(sql, conn);
            cmd.CommandTimeout = 60;
            // Keyset cursor: stock_id > afterStockId in id order, and a null cursor becomes -1 so
            // that id 0 is included.
            cmd.Parameters.Add("?", OleDbType.Integer).Value = afterStockId ?? -1;

            using var reader = cmd.ExecuteReader();
            // Ordinals are resolved once, before the first row, and reused for every row.
            var ord = CacheOrdinals(reader);

            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                results.Add(MapReaderToStockItem(reader, ord));
            }

            return results;
        }

        private static List<StockItem> GetChangedStockItems(OleDbConnection conn, DateTime sinceDateUtc, int? afterStockId, int? take, CancellationToken cancellationToken)
        {
            // The since date is converted with ToLocalTime before it is compared with the
            // database's dates; a DateTime of Unspecified kind is treated as UTC by that call.
            var sinceDate = sinceDateUtc.ToLocalTime();
            var results = new List<StockItem>();

            // A null take omits TOP and returns every changed item, and a null afterStockId drops
            // the cursor condition.
            var topClause = take.HasValue ? $"TOP {take.Value}" : "";
            var whereClause = afterStockId.HasValue ? "AND Stock.stock_id > ?" : "";

            // DISTINCT collapses duplicate join rows. A stock counts as changed if its own row,
            // any Audit row, its Pricing_Stock row or any sales order containing it is newer than
            // the since date.
            var sql = $@"
                SELECT DISTINCT {topClause}
                    Stock.stock_id, Stock.Barcode, Stock.description,
                    Departments.dept_name, Departments.dept_id, 
                    Stock.custom1, Stock.custom2, Stock.cat1, Stock.cat2, 
                    CategoryValues.description AS cat3, Supplier.supplier,
                    Stock.cost, Stock.sell, Stock.inactive,
                    Stock.allow_fractions, Stock.allow_renaming, Stock.package, Stock.longdesc,
                    Stock.goods_tax, Stock.sales_tax, Stock.quantity,
                    Stock.layby_qty, Stock.salesorder_qty, Stock.date_created,
                    Stock.track_serial, Stock.static_quantity, Stock.order_threshold,
                    Stock.order_quantity, Stock.date_modified, Stock.freight,
                    Stock.tare_weight, Stock.unitof_measure, Stock.weighted,
                    Stock.picture_file_name, Stock.sales_prompt
                FROM (((Stock
                    LEFT JOIN Departments ON Stock.dept_id = Departments.dept_id)
                    LEFT JOIN Supplier ON Stock.supplier_id = Supplier.supplier_id) 
                    LEFT JOIN CategorisedStock ON Stock.stock_id = CategorisedStock.stock_id) 
                    LEFT JOIN CategoryValues ON CategorisedStock.catvalue_id = CategoryValues.catvalue_id
                WHERE (CategorisedStock.category_level = 3 OR CategorisedStock.category_level IS NULL)
                  AND Stock.stock_id >= 0
                  {whereClause}
                  AND (Stock.date_modified > ?
                       OR EXISTS (SELECT 1 FROM Audit WHERE Audit.stock_id = Stock.stock_id AND Audit.audit_date > ?)
                       OR EXISTS (SELECT 1 FROM Pricing_Stock WHERE Pricing_Stock.stock_id = Stock.stock_id AND Pricing_Stock.date_modified > ?)
                       OR EXISTS (SELECT 1 FROM SalesOrder INNER JOIN SalesOrderLine ON SalesOrder.salesorder_id = SalesOrderLine.salesorder_id WHERE SalesOrderLine.stock_id = Stock.stock_id AND SalesOrder.salesorder_date > ?))
                ORDER BY Stock.stock_id";

            using var cmd = new OleDbCommand(sql, conn);
            cmd.CommandTimeout = 120;
            // Parameter order follows the '?' order in the text: the optional cursor id first,
            // then the four since dates for the four change tests.
            if (afterStockId.HasValue)
                cmd.Parameters.Add("?", OleDbType.Integer).Value = afterStockId.Value;
            cmd.Parameters.Add("?", OleDbType.Date).Value = sinceDate;
            cmd.Parameters.Add("?", OleDbType.Date).Value = sinceDate;
            cmd.Parameters.Add("?", OleDbType.Date).Value = sinceDate;
            cmd.Parameters.Add("?", OleDbType.Date).Value = sinceDate;

            using var reader = cmd.ExecuteReader();
            var ord = CacheOrdinals(reader);

            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                results.Add(MapReaderToStockItem(reader, ord));
            }

            return results;
        }

        private static int GetChangedStockItemsCount(OleDbConnection conn, DateTime sinceDateUtc, CancellationToken cancellationToken)
        {
            var sinceDate = sinceDateUtc.ToLocalTime();
            // The same change conditions as GetChangedStockItems, but without the cursor or TOP,
            // counted over distinct stock ids.
            const string sql = @"
            SELECT COUNT(*) FROM (
                SELECT DISTINCT Stock.stock_id
                FROM (((Stock
                    LEFT JOIN Departments ON Stock.dept_id = Departments.dept_id)
                    LEFT JOIN Supplier ON Stock.supplier_id = Supplier.supplier_id) 
                    LEFT JOIN CategorisedStock ON Stock.stock_id = CategorisedStock.stock_id) 
                    LEFT JOIN CategoryValues ON CategorisedStock.catvalue_id = CategoryValues.catvalue_id
                WHERE (CategorisedStock.category_level = 3 OR CategorisedStock.category_level IS NULL)
                  AND Stock.stock_id >= 0
                  AND (Stock.date_modified > ?
                       OR EXISTS (SELECT 1 FROM Audit WHERE Audit.stock_id = Stock.stock_id AND Audit.audit_date > ?)
                       OR EXISTS (SELECT 1 FROM Pricing_Stock WHERE Pricing_Stock.stock_id = Stock.stock_id AND Pricing_Stock.date_modified > ?)
                       OR EXISTS (SELECT 1 FROM SalesOrder INNER JOIN SalesOrderLine ON SalesOrder.salesorder_id = SalesOrderLine.salesorder_id WHERE SalesOrderLine.stock_id = Stock.stock_id AND SalesOrder.salesorder_date > ?))
            )";

            using var cmd = new OleDbCommand(sql, conn);
            cmd.CommandTimeout = 120;
            cmd.Parameters.Add("?", OleDbType.Date).Value = sinceDate;
            cmd.Parameters.Add("?", OleDbType.Date).Value = sinceDate;
            cmd.Parameters.Add("?", OleDbType.Date).Value = sinceDate;
            cmd.Parameters.Add("?", OleDbType.Date).Value = sinceDate;
            cancellationToken.ThrowIfCancellationRequested();
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Fast path: check whether any of the four global pricing/promotion tables
        /// have been modified after <paramref name="sinceDateUtc"/>. A true result means
        /// the delta must be promoted to a full stock fetch because these tables affect
        /// every item's pricing.
        /// </summary>
        private static bool HasGlobalTableChanges(OleDbConnection conn, DateTime sinceDateUtc, CancellationToken cancellationToken)
        {
            // The same local-time conversion as the other delta queries, so all comparisons use
            // one reference point.
            var sinceDate = sinceDateUtc.ToLocalTime();

            // Tables are checked in order and the method stops at the first hit. There is no catch
            // here, so a missing table or query error propagates and fails the delta sync.
            cancellationToken.ThrowIfCancellationRequested();
            // TOP 1 1 returns a single 1 when any row is newer and no row otherwise, which
            // ExecuteScalar reports as null.
            using (var pc = new OleDbCommand("SELECT TOP 1 1 FROM Pricing_Categories WHERE date_modified > ?", conn))
            {
                pc.CommandTimeout = 15;
                pc.Parameters.Add("?", OleDbType.Date).Value = sinceDate;
                var pcResult = pc.ExecuteScalar();
                if (pcResult != null && pcResult != DBNull.Value)
                    return true;
            }

            cancellationToken.ThrowIfCancellationRequested();
            using (var pg = new OleDbCommand("SELECT TOP 1 1 FROM Pricing_Global WHERE date_modified > ?", conn))
            {
                pg.CommandTimeout = 15;
                pg.Parameters.Add("?", OleDbType.Date).Value = sinceDate;
                var pgResult = pg.ExecuteScalar();
                if (pgResult != null && pgResult != DBNull.Value)
                    return true;
            }

            cancellationToken.ThrowIfCancellationRequested();
            using (var pm = new OleDbCommand("SELECT TOP 1 1 FROM Promotions WHERE date_modified > ?", conn))
            {
                pm.CommandTimeout = 15;
                pm.Parameters.Add("?", OleDbType.Date).Value = sinceDate;
                var pmResult = pm.ExecuteScalar();
                if (pmResult != null && pmResult != DBNull.Value)
                    return true;
            }

            cancellationToken.ThrowIfCancellationRequested();
            using (var pi = new OleDbCommand("SELECT TOP 1 1 FROM Promotion_Items WHERE date_modified > ?", conn))
            {
                pi.CommandTimeout = 15;
                pi.Parameters.Add("?", OleDbType.Date).Value = sinceDate;
                var piResult = pi.ExecuteScalar();
                if (piResult != null && piResult != DBNull.Value)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Fast path: returns the total stock row count.
        /// </summary>
        private static int GetTotalStockCount(OleDbConnection conn, CancellationToken cancellationToken)
        {
            // Uses the same stock_id >= 0 filter as the full-sync count, so both modes report
            // comparable totals.
            const string sql = "SELECT COUNT(*) FROM Stock WHERE stock_id >= 0";
            using var cmd = new OleDbCommand(sql, conn);
            cmd.CommandTimeout = 60;
            cancellationToken.ThrowIfCancellationRequested();
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Fast path: fetch stock items with keyset cursor pagination (at most 100000 per page).
        /// Used when global pricing/promotion tables changed.
        /// </summary>
        private static List<StockItem> GetAllStockItemsWithCursor(OleDbConnection conn, int? afterStockId, int? take, CancellationToken cancellationToken)
        {
            // A take that is null, zero, negative or above 100000 becomes 100000 instead of
            // throwing, unlike GetStockItemsWithCursor.
            int effectiveTake = take ?? 100000;
            if (effectiveTake <= 0 || effectiveTake > 100000)
                effectiveTake = 100000;

            var results = new List<StockItem>(effectiveTake);
            var sql = $@"
            SELECT TOP {effectiveTake}
                Stock.stock_id, Stock.Barcode, Stock.description,
                Departments.dept_name, Departments.dept_id, 
                Stock.custom1, Stock.custom2, Stock.cat1, Stock.cat2, 
                CategoryValues.description AS cat3, Supplier.supplier,
                Stock.cost, Stock.sell, Stock.inactive,
                Stock.allow_fractions, Stock.allow_renaming, Stock.package, Stock.longdesc,
                Stock.goods_tax, Stock.sales_tax, Stock.quantity,
                Stock.layby_qty, Stock.salesorder_qty, Stock.date_created,
                Stock.track_serial, Stock.static_quantity, Stock.order_threshold,
                Stock.order_quantity, Stock.date_modified, Stock.freight,
                Stock.tare_weight, Stock.unitof_measure, Stock.weighted,
                Stock.picture_file_name, Stock.sales_prompt
            FROM (((Stock
                LEFT JOIN Departments ON Stock.dept_id = Departments.dept_id)
                LEFT JOIN Supplier ON Stock.supplier_id = Supplier.supplier_id) 
                LEFT JOIN CategorisedStock ON Stock.stock_id = CategorisedStock.stock_id) 
                LEFT JOIN CategoryValues ON CategorisedStock.catvalue_id = CategoryValues.catvalue_id
            WHERE (CategorisedStock.category_level = 3 OR CategorisedStock.category_level IS NULL)
              AND Stock.stock_id > ?
            ORDER BY Stock.stock_id";

            using var cmd = new OleDbCommand(sql, conn);
            cmd.CommandTimeout = 120;
            // A null cursor becomes -1, so the first page starts at id 0, exactly as in the
            // full-sync cursor query.
            cmd.Parameters.Add("?", OleDbType.Integer).Value = afterStockId ?? -1;

            using var reader = cmd.ExecuteReader();
            var ord = CacheOrdinals(reader);

            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                results.Add(MapReaderToStockItem(reader, ord));
            }

            return results;
        }

        /// <summary>
        /// Caches column ordinals once per stock query, replacing per-row GetOrdinal() calls.
        /// </summary>
        private static ColumnOrdinals CacheOrdinals(DbDataReader reader)
        {
            // stock_id uses GetOrdinal directly and throws if it is absent; every other column
            // goes through TryGetOrdinal and becomes -1 when missing.
            return new ColumnOrdinals
            {
                StockId = reader.GetOrdinal("stock_id"),
                Barcode = TryGetOrdinal(reader, "Barcode"),
                Description = TryGetOrdinal(reader, "description"),
                DeptName = TryGetOrdinal(reader, "dept_name"),
                DeptId = TryGetOrdinal(reader, "dept_id"),
                Custom1 = TryGetOrdinal(reader, "custom1"),
                Custom2 = TryGetOrdinal(reader, "custom2"),
                Cat1 = TryGetOrdinal(reader, "cat1"),
                Cat2 = TryGetOrdinal(reader, "cat2"),
                Cat3 = TryGetOrdinal(reader, "cat3"),
                Supplier = TryGetOrdinal(reader, "supplier"),
                Cost = TryGetOrdinal(reader, "cost"),
                Sell = TryGetOrdinal(reader, "sell"),
                Inactive = TryGetOrdinal(reader, "inactive"),
                AllowFractions = TryGetOrdinal(reader, "allow_fractions"),
                AllowRenaming = TryGetOrdinal(reader, "allow_renaming"),
                Package = TryGetOrdinal(reader, "package"),
                LongDesc = TryGetOrdinal(reader, "longdesc"),
                GoodsTax = TryGetOrdinal(reader, "goods_tax"),
                SalesTax = TryGetOrdinal(reader, "sales_tax"),
                Quantity = TryGetOrdinal(reader, "quantity"),
                LaybyQty = TryGetOrdinal(reader, "layby_qty"),
                SalesOrderQty = TryGetOrdinal(reader, "salesorder_qty"),
                DateCreated = TryGetOrdinal(reader, "date_created"),
                TrackSerial = TryGetOrdinal(reader, "track_serial"),
                StaticQuantity = TryGetOrdinal(reader, "static_quantity"),
                OrderThreshold = TryGetOrdinal(reader, "order_threshold"),
                OrderQuantity = TryGetOrdinal(reader, "order_quantity"),
                DateModified = TryGetOrdinal(reader, "date_modified"),
                Freight = TryGetOrdinal(reader, "freight"),
                TareWeight = TryGetOrdinal(reader, "tare_weight"),
                UnitOfMeasure = TryGetOrdinal(reader, "unitof_measure"),
                Weighted = TryGetOrdinal(reader, "weighted"),
                PictureFileName = TryGetOrdinal(reader, "picture_file_name"),
                SalesPrompt = TryGetOrdinal(reader, "sales_prompt")
            };
        }

        private static int TryGetOrdinal(DbDataReader reader, string name)
        {
            // Any exception from GetOrdinal, such as an unknown column name, is turned into -1.
            try { return reader.GetOrdinal(name); }
            catch { return -1; }
        }

        /// <summary>
        /// Maps one row using the cached ordinals. Absent or null columns become null, 0 or false
        /// depending on the reader used, so callers must allow for those defaults.
        /// </summary>
        private static StockItem MapReaderToStockItem(DbDataReader reader, ColumnOrdinals o) => new StockItem
        {
            StockId = GetInt(reader, o.StockId),
            Barcode = GetString(reader, o.Barcode),
            Description = GetString(reader, o.Description),
            DeptName = GetString(reader, o.DeptName),
            DeptId = GetNullableInt(reader, o.DeptId),
            Custom1 = GetString(reader, o.Custom1),
            Custom2 = GetString(reader, o.Custom2),
            Cat1 = GetString(reader, o.Cat1),
            Cat2 = GetString(reader, o.Cat2),
            Cat3 = GetString(reader, o.Cat3),
            Supplier = GetString(reader, o.Supplier),
            Cost = GetNullableDouble(reader, o.Cost),
            Sell = GetNullableDouble(reader, o.Sell),
            Inactive = GetBool(reader, o.Inactive),
            AllowFractions = GetBool(reader, o.AllowFractions),
            AllowRenaming = GetBool(reader, o.AllowRenaming),
            Package = GetNullableDouble(reader, o.Package),
            LongDesc = GetString(reader, o.LongDesc),
            GoodsTax = GetString(reader, o.GoodsTax),
            SalesTax = GetString(reader, o.SalesTax),
            Quantity = GetNullableDouble(reader, o.Quantity),
            LaybyQty = GetNullableDouble(reader, o.LaybyQty),
            SalesOrderQty = GetNullableDouble(reader, o.SalesOrderQty),
            DateCreated = GetNullableDateTime(reader, o.DateCreated),
            TrackSerial = GetBool(reader, o.TrackSerial),
            StaticQuantity = GetBool(reader, o.StaticQuantity),
            OrderThreshold = GetNullableDouble(reader, o.OrderThreshold),
            OrderQuantity = GetNullableDouble(reader, o.OrderQuantity),
            DateModified = GetNullableDateTime(reader, o.DateModified),
            Freight = GetNullableDouble(reader, o.Freight),
            TareWeight = GetNullableDouble(reader, o.TareWeight),
            UnitOfMeasure = GetString(reader, o.UnitOfMeasure),
            Weighted = GetBool(reader, o.Weighted),
            PictureFileName = GetString(reader, o.PictureFileName),
            SalesPrompt = GetString(reader, o.SalesPrompt)
        };

        /// <summary>
        /// Any non-null value is returned through ToString, so numeric columns come back as their
        /// text form.
        /// </summary>
        private static string? GetString(DbDataReader reader, int ordinal)
        {
            if (ordinal < 0) return null;
            return !reader.IsDBNull(ordinal) ? reader.GetValue(ordinal)?.ToString() : null;
        }

        /// <summary>
        /// A missing or null column reads as 0, which is why StockId can only be 0 when stock_id
        /// itself is null.
        /// </summary>
        private static int GetInt(DbDataReader reader, int ordinal)
        {
            if (ordinal < 0) return 0;
            return !reader.IsDBNull(ordinal) ? Convert.ToInt32(reader.GetValue(ordinal)) : 0;
        }

        private static int? GetNullableInt(DbDataReader reader, int ordinal)
        {
            if (ordinal < 0) return null;
            return !reader.IsDBNull(ordinal) ? Convert.ToInt32(reader.GetValue(ordinal)) : null;
        }

        private static double? GetNullableDouble(DbDataReader reader, int ordinal)
        {
            // Handles the runtime types OleDb can return for numeric and Yes/No columns. A Yes
            // becomes -1, matching Access, which is how Package == -1 identifies packages.
            if (ordinal < 0) return null;
            if (reader.IsDBNull(ordinal)) return null;

            var value = reader.GetValue(ordinal);
            if (value is double d) return d;
            if (value is decimal dec) return (double)dec;
            if (value is int i) return i;
            if (value is float f) return f;
            if (value is bool b) return b ? -1 : 0; // Yes/No fields are Boolean in OleDB; Access uses -1 for Yes
            // Strings parse with the current culture; anything that neither parses nor converts
            // yields null rather than throwing.
            if (value is string s) return double.TryParse(s, out var val) ? val : null;
            try { return Convert.ToDouble(value); } catch { return null; }
        }

        /// <summary>
        /// Accepts bool, integer types where non-zero means true (so Access -1 reads as true), and
        /// strings such as 'True', '1', '-1' or 'Yes'. Other values go through Convert.ToInt32, and
        /// anything unconvertible is false.
        /// </summary>
        private static bool GetBool(DbDataReader reader, int ordinal)
        {
            if (ordinal < 0) return false;
            if (reader.IsDBNull(ordinal)) return false;
            var value = reader.GetValue(ordinal);
            if (value is bool b) return b;
            if (value is int i) return i != 0;
            if (value is short s) return s != 0;
            if (value is long l) return l != 0;
            if (value is string str)
            {
                if (bool.TryParse(str, out var pb)) return pb;
                if (int.TryParse(str, out var pi)) return pi != 0;
                return str.Equals("Yes", StringComparison.OrdinalIgnoreCase) ||
                       str.Equals("True", StringComparison.OrdinalIgnoreCase) ||
                       str.Equals("Y", StringComparison.OrdinalIgnoreCase) ||
                       str.Equals("1", StringComparison.Ordinal);
            }
            try { return Convert.ToInt32(value) != 0; } catch { return false; }
        }

        /// <summary>
        /// A missing or null column gives null; present values go through Convert.ToDateTime.
        /// </summary>
        private static DateTime? GetNullableDateTime(DbDataReader reader, int ordinal)
        {
            if (ordinal < 0) return null;
            if (reader.IsDBNull(ordinal)) return null;
            return Convert.ToDateTime(reader.GetValue(ordinal));
        }

        /// <summary>
        /// Value copy of one rule row at any level: stock, category or global. Unlike the
        /// PricingRules model it has no modification date and is only used for grade calculation.
        /// </summary>
        private struct PricingRuleSet
        {
            public int DefaultRule;
            public double DefaultValue;
            public int RuleA;
            public double ValueA;
            public int RuleB;
            public double ValueB;
            public int RuleC;
            public double ValueC;
            public int RuleD;
            public double ValueD;
        }

        /// <summary>
        /// Private carrier from the promotion query to the PromotionInfo built in
        /// EnrichStockItemsWithPromotions.
        /// </summary>
        private struct PromotionData
        {
            public int PromotionId;
            public string? Name;
            public DateTime? StartDate;
            public DateTime? EndDate;
            public int PricingType;
            public double PricingValue;
        }

        /// <summary>
        /// Resolved tax code: TaxType 0 marks a stored price as ex-tax and makes callers add tax.
        /// Percentage is a whole number, such as 10 for 10%, and it is divided by 100 wherever it
        /// is applied.
        /// </summary>
        private struct TaxInfo
        {
            public int TaxType;
            public double Percentage;
        }
    }
}
