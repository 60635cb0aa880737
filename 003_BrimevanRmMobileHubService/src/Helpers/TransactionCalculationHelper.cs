using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimevan.Rm.MobileHub.Service.Helpers
{
/// <summary>
    /// Helper class to handle common docket calculations
    /// </summary>
    public class TransactionCalculationHelper
    {
        /// <summary>
        /// Lookup ignores case, so "gst" and "GST" find the same entry. If the list repeats a code,
        /// the last entry wins.
        /// </summary>
        private readonly Dictionary<string, Db.Entities.TaxCode> _taxCodeLookup = new(StringComparer.OrdinalIgnoreCase);

        public TransactionCalculationHelper() { }

        /// <summary>
        /// A null list leaves the lookup empty, so every line then takes its GP from Cost_Inc.
        /// </summary>
        public TransactionCalculationHelper(List<Db.Entities.TaxCode> taxCodes, string defaultSellTax = "GST", string defaultCostTax = "GST")
        {
            if (taxCodes != null)
            {
                foreach (Db.Entities.TaxCode code in taxCodes)
                {
                    if (!string.IsNullOrEmpty(code.Code))
                    {
                        _taxCodeLookup[code.Code] = code;
                    }
                }
            }
        }

        // Unknown codes and any code whose tax type is not 0 use cost-inc
        private bool UseCostIncForGp(string salesTaxCode)
        {
            // A line with no sales tax code counts as cost-inclusive.
            if (string.IsNullOrEmpty(salesTaxCode))
            {
                return true;
            }
            // A code that is not in the lookup also counts as cost-inclusive. Cost_Ex is used only
            // for a known code whose Tax_Type is 0.
            return !_taxCodeLookup.TryGetValue(salesTaxCode, out Db.Entities.TaxCode? tax) || tax.Tax_Type != 0;
        }

        /// <summary>
        /// Totals whose absolute value is below this count as zero. This keeps the code from
        /// dividing by a total that is effectively nothing.
        /// </summary>
        private static readonly decimal TOLERANCE = 0.0000001m;

        /// <summary>
        /// Distribute discounts to all docket lines and packages
        /// </summary>
        public void AddDiscounts(Db.Entities.Docket docket)
        {
            // Calculate total GP from non-zero quantity lines and packages only
            decimal totalGp = docket.DocketLines
                .Where(x => x.Package_Id == 0 && !x.IsFreight && x.Quantity != 0)
                .Sum(x => x.Gp) +
                docket.PackageLines
                    .Where(x => x.Quantity != 0)
                    .Sum(x => x.Gp);

            // Calculate total revenue as fallback
            decimal totalRev = docket.DocketLines
                .Where(x => x.Package_Id == 0 && !x.IsFreight && x.Quantity != 0)
                .Sum(x => x.Print_Inc * (decimal)x.Quantity) +
                docket.PackageLines
                    .Where(x => x.Quantity != 0)
                    .Sum(x => x.Print_Inc * (decimal)x.Quantity);

            // First pass: apply discounts to non-zero quantity lines
            foreach (Db.Entities.DocketLine? line in docket.DocketLines
                .Where(x => x.Package_Id == 0 && !x.IsFreight && x.Quantity != 0))
            {
                // Only stand-alone non-freight lines with a non-zero quantity get here. Freight and
                // zero-quantity lines keep their existing Sell and Gp values; components are priced
                // under their package below.
                decimal lineDiscount = 0m;

                if (docket.Discount != 0)
                {
                    // The discount is split by GP only while total GP is larger than the discount.
                    // Otherwise it is split by revenue. Example: total GP 100 and discount 20
                    // gives a line with Gp 30 a share of 6. With a discount of 120, the same
                    // docket is split by Print_Inc × Quantity instead.
                    if (totalGp > docket.Discount && Math.Abs(totalGp) > TOLERANCE)
                    {
                        // GP-based discount distribution
                        lineDiscount = docket.Discount * (line.Gp / totalGp);
                    }
                    else if (Math.Abs(totalRev) > TOLERANCE)
                    {
                        // Revenue-based discount distribution as fallback
                        lineDiscount = docket.Discount * ((line.Print_Inc * (decimal)line.Quantity) / totalRev);
                    }
                }

                // Apply discount to line
                ApplyDiscountToLine(line, lineDiscount);
            }

            // Second pass: handle packages and their components
            foreach (Db.Entities.DocketPackages? packageLine in docket.PackageLines.Where(x => x.Quantity != 0))
            {
                // Packages share the same totalGp and totalRev as ordinary lines. So a package's
                // share comes out of the one docket discount.
                decimal packageDiscount = 0m;

                if (docket.Discount != 0)
                {
                    if (totalGp > docket.Discount && Math.Abs(totalGp) > TOLERANCE)
                    {
                        // GP-based discount distribution
                        packageDiscount = docket.Discount * (packageLine.Gp / totalGp);
                    }
                    else if (Math.Abs(totalRev) > TOLERANCE)
                    {
                        // Revenue-based discount distribution as fallback
                        packageDiscount = docket.Discount * ((packageLine.Print_Inc * (decimal)packageLine.Quantity) / totalRev);
                    }
                }

                // Apply discount to package
                decimal packageUnitDiscount = Math.Abs(packageLine.Quantity) > 0 ?
                    packageDiscount / (decimal)packageLine.Quantity : packageDiscount;

                // The share covers the whole quantity and is turned into a per-unit amount first.
                // Example: share 12, quantity 3, Print_Inc 50 gives Sell_Inc 46.
                packageLine.Sell_Inc = packageLine.Print_Inc - packageUnitDiscount;

                // Calculate package Sell_Ex using ratio
                if (packageLine.Print_Inc != 0 && packageLine.Print_Ex != 0)
                {
                    // Sell_Ex keeps the same ex/inc proportion as the printed prices. Example:
                    // Print_Ex 100, Print_Inc 110 and Sell_Inc 99 give Sell_Ex 90. If either
                    // printed price is 0, Sell_Ex keeps its previous value.
                    decimal packageRatio = packageLine.Print_Ex / packageLine.Print_Inc;
                    packageLine.Sell_Ex = packageLine.Sell_Inc * packageRatio;
                }

                // Recalculate package GP using the correct calculation
                decimal packageAdjustedCost = UseCostIncForGp(packageLine.Sales_Tax) ? packageLine.Cost_Inc : packageLine.Cost_Ex;
                // Package GP is updated before its components are processed. The components are
                // then split by their own GP, not the package's.
                packageLine.Gp = packageLine.Sell_Ex - packageAdjustedCost;

                // Distribute discount to package components
                DistributePackageDiscount(packageLine, packageDiscount);
            }
        }

        /// <summary>
        /// Calculate proportional ratio based on value and total
        /// </summary>
        public decimal GetRatio(decimal value, decimal qty, decimal total)
        {
            // Returns 0 instead of dividing when the total is effectively zero. Example: value 5,
            // qty 4 and total 40 give 0.5.
            if (Math.Abs(total) < TOLERANCE)
                return 0m;
            return value * qty / total;
        }

        /// <summary>
        /// Apply discount to a docket line and recalculate related fields
        /// </summary>
        private void ApplyDiscountToLine(Db.Entities.DocketLine line, decimal discountAmount)
        {
            // Dividing by a negative quantity flips the sign. Example: a -10 share on quantity -2
            // gives a unit discount of 5. The fallback branch is only reached for quantity 0,
            // which the callers already filter out.
            decimal unitDiscount = Math.Abs(line.Quantity) > 0 ?
                discountAmount / (decimal)line.Quantity : discountAmount;

            // Apply discount to inclusive price
            line.Sell_Inc = line.Print_Inc - unitDiscount;

            // Calculate Sell_Ex based on ratio preservation
            if (line.Print_Inc != 0 && line.Print_Ex != 0)
            {
                // The ratio comes from the printed prices, so a discount never changes a line's
                // tax proportion.
                decimal ratio = line.Print_Ex / line.Print_Inc;
                line.Sell_Ex = line.Sell_Inc * ratio;
            }

            // Recalculate GP : For Cost Inc line will use CostInc for GP otherwise use CostEx
            decimal adjustedCost = UseCostIncForGp(line.Sales_Tax) ? line.Cost_Inc : line.Cost_Ex;
            // GP is worked out from the discounted Sell_Ex. Which cost it uses depends on the
            // line's sales tax code.
            line.Gp = line.Sell_Ex - adjustedCost;

        }

        /// <summary>
        /// Distribute package discount proportionally to package components
        /// </summary>
        private void DistributePackageDiscount(Db.Entities.DocketPackages docketPackage, decimal totalDiscount)
        {
            // A package with no component lines has only its own prices changed.
            if (docketPackage.DocketLines == null || !docketPackage.DocketLines.Any())
            {
                return;
            }

            // Calculate total GP from component lines
            decimal totalComponentGp = docketPackage.DocketLines
                .Where(x => Math.Abs(x.Quantity) > 0)
                .Sum(x => x.Gp);

            if (Math.Abs(totalComponentGp) < TOLERANCE)
            {
                // With a GP total of 1, each component's share is its raw Gp multiplied by the
                // discount. This only stops the division from failing. The shares then need not
                // add up to the package discount.
                totalComponentGp = 1; // Avoid division by zero
            }

            decimal cumulativeComponentDiscount = 0;

            foreach (Db.Entities.DocketLine component in docketPackage.DocketLines
                .Where(x => Math.Abs(x.Quantity) > 0))
            {
                decimal componentDiscount = 0m;

                // When the package discount is effectively zero, components still have Sell_Inc
                // reset to Print_Inc and their GP recalculated.
                if (Math.Abs(totalDiscount) > TOLERANCE)
                {
                    // First, apply the original GP-based formula
                    decimal gpRatio = component.Gp / totalComponentGp;
                    componentDiscount = gpRatio * totalDiscount;

                    // Then, check if this would exceed the remaining discount
                    if (cumulativeComponentDiscount + componentDiscount > totalDiscount)
                    {
                        // This trims any share that would take the running total past the package
                        // discount. Example: discount 10, already applied 8, next share 5 gives 2.
                        // The cap only trims overshoot and never tops up a shortfall. The
                        // comparison is also one-sided, so it only trims upward overshoot.
                        componentDiscount = totalDiscount - cumulativeComponentDiscount;
                    }

                    // Update cumulative to track what we've applied
                    cumulativeComponentDiscount += componentDiscount;
                }

                // Apply discount to component
                decimal componentUnitDiscount = Math.Abs(component.Quantity) > 0 ?
                    componentDiscount / (decimal)component.Quantity : componentDiscount;

                // Components are priced from their own Print_Inc, separately from the package
                // line's price.
                component.Sell_Inc = component.Print_Inc - componentUnitDiscount;

                // Calculate component Sell_Ex using ratio
                if (component.Print_Inc != 0 && component.Print_Ex != 0)
                {
                    decimal componentRatio = component.Print_Ex / component.Print_Inc;
                    component.Sell_Ex = component.Sell_Inc * componentRatio;
                }

                // Recalculate component GP using the correct calculation
                decimal componentAdjustedCost = UseCostIncForGp(component.Sales_Tax) ? component.Cost_Inc : component.Cost_Ex;
                component.Gp = component.Sell_Ex - componentAdjustedCost;
            }
        }

        /// <summary>
        /// Calculate staff commission based on commission percentage and GP
        /// </summary>
        public void CalculateCommission(Db.Entities.Docket docket, decimal staffCommissionPercentage)
        {
            // Commission is 0 when the percentage or docket GP is zero or negative. A loss-making
            // docket therefore never produces negative commission.
            if (staffCommissionPercentage <= 0 || docket.Gp <= 0)
            {
                docket.Commission = 0;
                return;
            }

            // The percentage is a whole-number percent. Example: GP 200 at 12.5 gives 25.
            docket.Commission = (docket.Gp * (staffCommissionPercentage / 100));
        }

        /// <summary>
        /// Calculate bonus for stock items based on configuration.
        /// Regular lines are looked up by their Stock_Id, package lines by their Package_Id.
        /// </summary>
        public void CalculateBonus(Db.Entities.Docket docket, Dictionary<double, decimal> stockBonuses)
        {
            decimal totalBonus = 0;

            // Regular lines — these are the purchased products
            foreach (Db.Entities.DocketLine? line in docket.DocketLines
                .Where(x => x.Package_Id == 0))
            {
                // Only lines with Package_Id 0 are counted, so package components are not counted
                // again here. Each stock id is looked up with its number as the double key. Zero
                // or negative bonus rates are ignored.
                if (stockBonuses.TryGetValue(line.Stock_Id, out decimal bonusPerUnit) && bonusPerUnit > 0)
                {
                    // Absolute quantity is used, so a returned line earns the same positive bonus
                    // as a sale.
                    totalBonus += (decimal)Math.Abs(line.Quantity) * bonusPerUnit;
                }
            }

            // Package lines — looked up by Package_Id
            foreach (Db.Entities.DocketPackages? packageLine in docket.PackageLines)
            {
                // Package bonuses use the same dictionary, keyed by Package_Id. Every package line
                // counts here, including zero-quantity ones, which add nothing.
                if (stockBonuses.TryGetValue(packageLine.Package_Id, out decimal bonusPerUnit) && bonusPerUnit > 0)
                {
                    totalBonus += (decimal)Math.Abs(packageLine.Quantity) * bonusPerUnit;
                }
            }

            // Bonus is replaced, not added to, so calling this again gives the same total.
            docket.Bonus = totalBonus;
        }

        /// <summary>
        /// Process all calculations for a docket including discounts, commission and bonus
        /// </summary>
        public void ProcessDocketCalculations(Db.Entities.Docket docket,
            decimal staffCommissionPercentage = 0, Dictionary<double, decimal>? stockBonuses = null)
        {
            // First add discounts
            AddDiscounts(docket);

            // Then calculate commission
            CalculateCommission(docket, staffCommissionPercentage);

            // Finally calculate bonus if stock bonuses are available
            if (stockBonuses != null)
            {
                // Without a bonus dictionary, Bonus is left exactly as it was.
                CalculateBonus(docket, stockBonuses);
            }
        }

        /// <summary>
        /// Process all calculations for a docket including discounts only
        /// </summary>
        public void ProcessDocketCalculations(Db.Entities.Docket docket)
        {
            // Passing 0 makes CalculateCommission set Commission to 0. So this overload also
            // clears any earlier commission.
            ProcessDocketCalculations(docket, 0, null);
        }

        /// <summary>
        /// Process all calculations for a sales order including discounts only
        /// </summary>
        public void ProcessSalesOrderCalculations(Db.Entities.SalesOrder salesOrder)
        {
            // Sales orders only get discounts; commission and bonus are not touched.
            AddDiscounts(salesOrder);
        }

        /// <summary>
        /// Process all calculations for a layby including discounts only
        /// </summary>
        public void ProcessLaybyCalculations(Db.Entities.Layby layby)
        {
            // Lay-bys only get discounts; commission and bonus are not touched.
            AddDiscounts(layby);
        }

        /// <summary>
        /// Distribute discounts to all sales order lines and packages
        /// </summary>
        public void AddDiscounts(Db.Entities.SalesOrder salesOrder)
        {
            // Calculate total GP from non-zero quantity lines
            decimal totalGp = salesOrder.LineItems
                .Where(x => !x.IsFreight && x.Quantity != 0)
                .Sum(x => x.Gp);

            // Calculate total revenue as fallback
            decimal totalRev = salesOrder.LineItems
                .Where(x => !x.IsFreight && x.Quantity != 0)
                .Sum(x => x.Print_Inc * (decimal)x.Quantity);

            // Apply discounts to all non-zero quantity lines
            foreach (Db.Entities.SalesOrderLine? line in salesOrder.LineItems
                .Where(x => !x.IsFreight && x.Quantity != 0))
            {
                // Sales orders hold packages as ordinary lines. Unlike dockets and lay-bys, there
                // is no separate package pass and package totals are not added on top.
                decimal lineDiscount = 0m;

                if (salesOrder.Discount != 0)
                {
                    // Uses the same GP-or-revenue rule as dockets. A package line's share comes
                    // from its own header Gp and Print_Inc.
                    if (totalGp > salesOrder.Discount && Math.Abs(totalGp) > TOLERANCE)
                    {
                        // GP-based discount distribution
                        lineDiscount = salesOrder.Discount * (line.Gp / totalGp);
                    }
                    else if (Math.Abs(totalRev) > TOLERANCE)
                    {
                        // Revenue-based discount distribution as fallback
                        lineDiscount = salesOrder.Discount * ((line.Print_Inc * (decimal)line.Quantity) / totalRev);
                    }
                }

                // Apply discount to individual line
                ApplyDiscountToSalesOrderLine(line, lineDiscount);

                // If this is a package, also distribute discount to component lines
                if (line.Package && line.ComponentLines.Count > 0)
                {
                    // The header is repriced first, then its own share is spread over its
                    // components. Component lines are not part of the order totals above.
                    DistributeSalesOrderPackageDiscount(line, lineDiscount);
                }
            }
        }

        /// <summary>
        /// Apply discount to a sales order line and recalculate related fields
        /// </summary>
        private void ApplyDiscountToSalesOrderLine(Db.Entities.SalesOrderLine line, decimal discountAmount)
        {
            decimal unitDiscount = Math.Abs(line.Quantity) > 0 ?
                discountAmount / (decimal)line.Quantity : discountAmount;

            // Apply discount to inclusive price
            line.Sell_Inc = line.Print_Inc - unitDiscount;

            // Calculate Sell_Ex based on ratio preservation
            if (line.Print_Inc != 0 && line.Print_Ex != 0)
            {
                decimal ratio = line.Print_Ex / line.Print_Inc;
                line.Sell_Ex = line.Sell_Inc * ratio;
            }

            // Recalculate GP using the adjusted cost value
            decimal adjustedCost = UseCostIncForGp(line.Sales_Tax) ? line.Cost_Inc : line.Cost_Ex;
            line.Gp = line.Sell_Ex - adjustedCost;
        }

        /// <summary>
        /// Distribute package discount proportionally to sales order package components
        /// </summary>
        private void DistributeSalesOrderPackageDiscount(Db.Entities.SalesOrderLine packageLine, decimal totalDiscount)
        {
            if (packageLine.ComponentLines == null || !packageLine.ComponentLines.Any())
            {
                return;
            }

            // Calculate total GP from component lines
            decimal totalComponentGp = packageLine.ComponentLines
                .Where(x => Math.Abs(x.Quantity) > 0)
                .Sum(x => x.Gp);

            if (Math.Abs(totalComponentGp) < TOLERANCE)
            {
                // Set to 1 so the ratio becomes each component's raw Gp × discount, as in the
                // docket version.
                totalComponentGp = 1; // Avoid division by zero
            }

            decimal cumulativeComponentDiscount = 0;

            foreach (Db.Entities.SalesOrderLine component in packageLine.ComponentLines
                .Where(x => Math.Abs(x.Quantity) > 0))
            {
                decimal componentDiscount = 0m;

                if (Math.Abs(totalDiscount) > TOLERANCE)
                {
                    // First, apply the original GP-based formula
                    decimal gpRatio = component.Gp / totalComponentGp;
                    componentDiscount = gpRatio * totalDiscount;

                    // Then, check if this would exceed the remaining discount
                    if (cumulativeComponentDiscount + componentDiscount > totalDiscount)
                    {
                        // Trims any share that would take the running total past the header's
                        // discount. Example: discount 10, applied 8, next share 5 gives 2.
                        componentDiscount = totalDiscount - cumulativeComponentDiscount;
                    }

                    // Update cumulative to track what we've applied
                    cumulativeComponentDiscount += componentDiscount;
                }

                // Apply discount to component
                decimal componentUnitDiscount = Math.Abs(component.Quantity) > 0 ?
                    componentDiscount / (decimal)component.Quantity : componentDiscount;

                component.Sell_Inc = component.Print_Inc - componentUnitDiscount;

                // Calculate component Sell_Ex using ratio
                if (component.Print_Inc != 0 && component.Print_Ex != 0)
                {
                    decimal componentRatio = component.Print_Ex / component.Print_Inc;
                    component.Sell_Ex = component.Sell_Inc * componentRatio;
                }

                // Recalculate component GP using the correct calculation
                decimal componentAdjustedCost = UseCostIncForGp(component.Sales_Tax) ? component.Cost_Inc : component.Cost_Ex;
                component.Gp = component.Sell_Ex - componentAdjustedCost;
            }
        }

        /// <summary>
        /// Distribute discounts to all layby lines and packages
        /// </summary>
        public void AddDiscounts(Db.Entities.Layby layby)
        {
            // Calculate total GP from non-zero quantity lines and packages only
            decimal totalGp = layby.LaybyLines
                .Where(x => x.Package_Id == 0 && !x.IsFreight && x.Quantity != 0)
                .Sum(x => x.Gp) +
                layby.PackageLines
                    .Where(x => x.Quantity != 0)
                    .Sum(x => x.Gp);

            // Calculate total revenue as fallback
            decimal totalRev = layby.LaybyLines
                .Where(x => x.Package_Id == 0 && !x.IsFreight && x.Quantity != 0)
                .Sum(x => x.Print_Inc * (decimal)x.Quantity) +
                layby.PackageLines
                    .Where(x => x.Quantity != 0)
                    .Sum(x => x.Print_Inc * (decimal)x.Quantity);

            // First pass: apply discounts to non-zero quantity lines
            foreach (Db.Entities.LaybyLine? line in layby.LaybyLines
                .Where(x => x.Package_Id == 0 && !x.IsFreight && x.Quantity != 0))
            {
                // Freight and zero-quantity lay-by lines are skipped and keep their existing
                // values; components are priced under their package below.
                decimal lineDiscount = 0m;

                if (layby.Discount != 0)
                {
                    // The discount is split by GP while total GP is larger than the discount,
                    // otherwise by revenue. The totals include lay-by package lines.
                    if (totalGp > layby.Discount && Math.Abs(totalGp) > TOLERANCE)
                    {
                        // GP-based discount distribution
                        lineDiscount = layby.Discount * (line.Gp / totalGp);
                    }
                    else if (Math.Abs(totalRev) > TOLERANCE)
                    {
                        // Revenue-based discount distribution as fallback
                        lineDiscount = layby.Discount * ((line.Print_Inc * (decimal)line.Quantity) / totalRev);
                    }
                }

                // Apply discount to line
                ApplyDiscountToLaybyLine(line, lineDiscount);
            }

            // Second pass: handle packages and their components
            foreach (Db.Entities.LaybyPackages? packageLine in layby.PackageLines.Where(x => x.Quantity != 0))
            {
                // Package shares come out of the same lay-by discount as the ordinary lines.
                decimal packageDiscount = 0m;

                if (layby.Discount != 0)
                {
                    if (totalGp > layby.Discount && Math.Abs(totalGp) > TOLERANCE)
                    {
                        // GP-based discount distribution
                        packageDiscount = layby.Discount * (packageLine.Gp / totalGp);
                    }
                    else if (Math.Abs(totalRev) > TOLERANCE)
                    {
                        // Revenue-based discount distribution as fallback
                        packageDiscount = layby.Discount * ((packageLine.Print_Inc * (decimal)packageLine.Quantity) / totalRev);
                    }
                }

                // Apply discount to package
                decimal packageUnitDiscount = Math.Abs(packageLine.Quantity) > 0 ?
                    packageDiscount / (decimal)packageLine.Quantity : packageDiscount;

                // The package share is turned into a per-unit amount before being taken off
                // Print_Inc.
                packageLine.Sell_Inc = packageLine.Print_Inc - packageUnitDiscount;

                // Calculate package Sell_Ex using ratio
                if (packageLine.Print_Inc != 0 && packageLine.Print_Ex != 0)
                {
                    decimal packageRatio = packageLine.Print_Ex / packageLine.Print_Inc;
                    packageLine.Sell_Ex = packageLine.Sell_Inc * packageRatio;
                }

                // Recalculate package GP using the correct calculation
                decimal packageAdjustedCost = UseCostIncForGp(packageLine.Sales_Tax) ? packageLine.Cost_Inc : packageLine.Cost_Ex;
                // The package GP updated here is not used when splitting across its components.
                packageLine.Gp = packageLine.Sell_Ex - packageAdjustedCost;

                // Distribute discount to package components
                DistributeLaybyPackageDiscount(packageLine, packageDiscount);
            }
        }

        /// <summary>
        /// Apply discount to a layby line and recalculate related fields
        /// </summary>
        private void ApplyDiscountToLaybyLine(Db.Entities.LaybyLine line, decimal discountAmount)
        {
            // The sign follows the quantity, so a negative quantity reverses the unit discount.
            decimal unitDiscount = Math.Abs(line.Quantity) > 0 ?
                discountAmount / (decimal)line.Quantity : discountAmount;

            // Apply discount to inclusive price
            line.Sell_Inc = line.Print_Inc - unitDiscount;

            // Calculate Sell_Ex based on ratio preservation
            if (line.Print_Inc != 0 && line.Print_Ex != 0)
            {
                decimal ratio = line.Print_Ex / line.Print_Inc;
                line.Sell_Ex = line.Sell_Inc * ratio;
            }

            // Recalculate GP : For Cost Inc line will use CostInc for GP otherwise use CostEx
            decimal adjustedCost = UseCostIncForGp(line.Sales_Tax) ? line.Cost_Inc : line.Cost_Ex;
            // Cost_Ex is used only when the tax code is known and its Tax_Type is 0. Otherwise
            // Cost_Inc is used.
            line.Gp = line.Sell_Ex - adjustedCost;
        }

        /// <summary>
        /// Distribute package discount proportionally to layby package components
        /// </summary>
        private void DistributeLaybyPackageDiscount(Db.Entities.LaybyPackages laybyPackage, decimal totalDiscount)
        {
            if (laybyPackage.LaybyLines == null || !laybyPackage.LaybyLines.Any())
            {
                // A package with no components keeps only its own repriced values.
                return;
            }

            // Calculate total GP from component lines
            decimal totalComponentGp = laybyPackage.LaybyLines
                .Where(x => Math.Abs(x.Quantity) > 0)
                .Sum(x => x.Gp);

            if (Math.Abs(totalComponentGp) < TOLERANCE)
            {
                // Set to 1 so the division cannot fail when component GP is effectively zero.
                totalComponentGp = 1; // Avoid division by zero
            }

            decimal cumulativeComponentDiscount = 0;

            foreach (Db.Entities.LaybyLine component in laybyPackage.LaybyLines
                .Where(x => Math.Abs(x.Quantity) > 0))
            {
                decimal componentDiscount = 0m;

                if (Math.Abs(totalDiscount) > TOLERANCE)
                {
                    // First, apply the original GP-based formula
                    decimal gpRatio = component.Gp / totalComponentGp;
                    componentDiscount = gpRatio * totalDiscount;

                    // Then, check if this would exceed the remaining discount
                    if (cumulativeComponentDiscount + componentDiscount > totalDiscount)
                    {
                        // Stops the running total of component shares from passing the package
                        // discount.
                        componentDiscount = totalDiscount - cumulativeComponentDiscount;
                    }

                    // Update cumulative to track what we've applied
                    cumulativeComponentDiscount += componentDiscount;
                }

                // Apply discount to component
                decimal componentUnitDiscount = Math.Abs(component.Quantity) > 0 ?
                    componentDiscount / (decimal)component.Quantity : componentDiscount;

                // Each component is repriced from its own Print_Inc.
                component.Sell_Inc = component.Print_Inc - componentUnitDiscount;

                // Calculate component Sell_Ex using ratio
                if (component.Print_Inc != 0 && component.Print_Ex != 0)
                {
                    decimal componentRatio = component.Print_Ex / component.Print_Inc;
                    component.Sell_Ex = component.Sell_Inc * componentRatio;
                }

                // Recalculate component GP using the correct calculation
                decimal componentAdjustedCost = UseCostIncForGp(component.Sales_Tax) ? component.Cost_Inc : component.Cost_Ex;
                component.Gp = component.Sell_Ex - componentAdjustedCost;
            }
        }
    }
}
