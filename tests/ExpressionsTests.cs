/*
 * Exercises the expression library: registration into a file-based registry, period arithmetic
 * over nominal ledger balances, category totals with saved and restored state, a running
 * accumulator, price calculation with rounding, and currency conversion. Create and Call reach the
 * library classes as the engine does, with Call taking a method by name and unwrapping the
 * invocation exception so that Assert.Throws sees the real type. Ledger builds an environment
 * whose simple numbers make the expected sums easy to trace. The assembly attribute runs every
 * test in the assembly one at a time, since the tests change process-wide state such as
 * environment variables, the registry, the current directory and the synchronization context.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Sage.Expressions;
using Sage.Expressions.Line50;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ExpressionsTests
    {
        // The engine creates library classes by reflection, public or not, and calls them by name.
        internal static object Create(string library)
        {
            // throwOnError makes a wrong class name fail at once, and the trailing true allows a
            // non-public constructor.
            return Activator.CreateInstance(typeof(Registration).Assembly.GetType("Sage.Expressions.Line50." + library, true), true);
        }

        internal static object Call(object library, string function, params object[] args)
        {
            // GetMethod by name alone throws AmbiguousMatchException if the name is overloaded;
            // rethrowing the inner exception lets tests assert on the real exception type.
            try { return library.GetType().GetMethod(function).Invoke(library, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>
        /// Financial year 2023 starting in month 4, brought forward 5, future 100, and for month i
        /// a balance of i, a budget of 10i and a prior-year figure of 100i.
        /// </summary>
        static ExpressionEnvironment Ledger()
        {
            var env = new ExpressionEnvironment();
            env.Set("COMPANY.FINANCIAL_YEAR", 2023);
            env.Set("COMPANY.START_MONTH", 4);
            env.Set("NOMINAL_LEDGER.BALANCE_BF", 5.0);
            env.Set("NOMINAL_LEDGER.BALANCE_FUTURE", 100.0);
            for (int i = 1; i <= 12; i++)
            {
                env.Set("NOMINAL_LEDGER.BALANCE_MTH" + i, (double)i);
                env.Set("NOMINAL_LEDGER.BUDGET_MTH" + i, 10.0 * i);
                env.Set("NOMINAL_LEDGER.PRIOR_YR_MTH" + i, 100.0 * i);
            }
            return env;
        }

        [Fact]
        public void RegisterDropsStaleAndUnloadableEntriesAndAddsTheLibraryOnce()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "old"));
            string stale = Path.Combine(dir, "old", "Sage.Expressions.Line50.dll");
            // A copy of the library under another folder makes a stale registry entry; the
            // registry file also lists a path that doesn't exist and another assembly.
            File.Copy(typeof(Registration).Assembly.Location, stale);
            string other = typeof(ExpressionLibraryRegistry).Assembly.Location;
            string registryFile = Path.Combine(dir, "registry.txt");
            File.WriteAllLines(registryFile, new[] { stale, Path.Combine(dir, "gone", "Gone.dll"), other });
            // Points registration at this file; it is cleared in finally so that later tests use
            // the default.
            Environment.SetEnvironmentVariable("EXPRESSION_LIBRARY_REGISTRY", registryFile);
            try
            {
                Assert.True(new Registration().Register());
                // A second registration still leaves one line, the library's own location, with
                // the stale copy, the missing file and the other assembly all removed.
                Assert.True(new Registration().Register());
                Assert.Equal(new[] { typeof(Registration).Assembly.Location }, File.ReadAllLines(registryFile));
            }
            finally
            {
                Environment.SetEnvironmentVariable("EXPRESSION_LIBRARY_REGISTRY", null);
            }
        }

        [Fact]
        public void PeriodAggregateAddsBroughtForwardAndFutureOnlyForBalances()
        {
            object period = Create("Period");
            var env = Ledger();
            // Over months 0 to 13 the balance sums months 1 to 12 (78) and adds brought forward 5
            // and future 100; the range 2 to 4 gives 2 + 3 + 4 with neither extra added.
            Assert.Equal(5.0 + 78 + 100, Call(period, "PeriodAggregate", env, "NOMINAL_LEDGER.BALANCE_MTH", 0, 13));
            Assert.Equal(2.0 + 3 + 4, Call(period, "PeriodAggregate", env, "NOMINAL_LEDGER.BALANCE_MTH", 2, 4));
            // Budget and prior-year series get no extras: 10 × 78 = 780, and 0 to 3 gives 100 +
            // 200 + 300 = 600; the reversed range 5 to 4 sums nothing, and PeriodValue for 7 reads
            // that one month, 700.
            Assert.Equal(780.0, Call(period, "PeriodAggregate", env, "NOMINAL_LEDGER.BUDGET_MTH", 0, 13));
            Assert.Equal(600.0, Call(period, "PeriodAggregate", env, "NOMINAL_LEDGER.PRIOR_YR_MTH", 0, 3));
            Assert.Equal(0.0, Call(period, "PeriodAggregate", env, "NOMINAL_LEDGER.BALANCE_MTH", 5, 4));
            Assert.Equal(700.0, Call(period, "PeriodValue", env, "NOMINAL_LEDGER.PRIOR_YR_MTH", 7));
        }

        [Fact]
        public void DateFromPeriodCountsFromTheStartMonthAndRefusesOtherPeriods()
        {
            object period = Create("Period");
            var env = Ledger();
            // Period 1 is month 4 of 2023, so period 3 is June 2023 and period 12 runs into March
            // 2024; periods 0 and 13 are out of range.
            Assert.Equal(new DateTime(2023, 6, 1), Call(period, "DateFromPeriod", env, 3));
            Assert.Equal(new DateTime(2024, 3, 1), Call(period, "DateFromPeriod", env, 12));
            Assert.Throws<ArgumentOutOfRangeException>(() => Call(period, "DateFromPeriod", env, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => Call(period, "DateFromPeriod", env, 13));
        }

        [Fact]
        public void CategoryTotalsFollowCategoryOrderAndDeriveTheResults()
        {
            object helper = Create("CategoryHelper");
            // Categories are added in rising order; the flag separates the series that the MTH and
            // YTD results draw on, and the last argument is what CategoryValueBF returns, as
            // category 1's 200 shows.
            Call(helper, "Add", false, 1, 1000.0, 0.0);
            Call(helper, "Add", true, 1, 5000.0, 200.0);
            Call(helper, "Add", false, 2, 400.0, 0.0);
            Call(helper, "Add", true, 2, 3000.0, 100.0);
            Call(helper, "Add", false, 4, 250.0, 0.0);
            // A lower category than the last one passes through untotalled.
            Assert.Equal(77.0, Call(helper, "Add", false, 2, 77.0, 0.0));
            Call(helper, "AddRatio", false, 4, 10.0);
            Call(helper, "AddRatio", true, 4, 20.0);
            Call(helper, "AddBudget", false, 4, 30.0);
            Call(helper, "AddBudget", true, 4, 40.0);
            Call(helper, "AddPriorYear", false, 4, 50.0);
            Call(helper, "AddPriorYear", true, 4, 60.0);
            Call(helper, "Add", false, 6, 70.0, 0.0);
            Call(helper, "Add", true, 7, 80.0, 0.0);
            Call(helper, "Add", false, 9, 90.0, 0.0);
            Call(helper, "AddRatio", false, 1, 999.0);

            // PL_CALC_MTH(3) = 1000 − 400 = 600, PL_CALC_MTH(9) = 600 − 250 = 350 and
            // PL_CALC_YTD(9) = 5000 − 3000 = 2000; the ratio, budget and prior-year results at 9
            // give the category 4 amounts, negated in the ratio, budget and display forms.
            Assert.Equal(400.0, Call(helper, "CategoryValue", 2));
            Assert.Equal(200.0, Call(helper, "CategoryValueBF", 1));
            Assert.Equal(600.0, Call(helper, "PL_CALC_MTH", 3));
            Assert.Equal(350.0, Call(helper, "PL_CALC_MTH", 9));
            Assert.Equal(2000.0, Call(helper, "PL_CALC_YTD", 9));
            Assert.Equal(-10.0, Call(helper, "PL_RATIO_MTH", 9));
            Assert.Equal(-20.0, Call(helper, "PL_RATIO_YTD", 9));
            Assert.Equal(-30.0, Call(helper, "BUDGET_CALC_MTH", 9));
            Assert.Equal(-40.0, Call(helper, "BUDGET_CALC_YTD", 9));
            Assert.Equal(50.0, Call(helper, "PY_PL_CALC_MTH", 9));
            Assert.Equal(60.0, Call(helper, "PY_PL_CALC_YTD", 9));
            Assert.Equal(-50.0, Call(helper, "PRIOR_YEAR_DISP_MTH", 9));
            Assert.Equal(-60.0, Call(helper, "PRIOR_YEAR_DISP_YTD", 9));
            Assert.Equal(0.0, Call(helper, "PRIOR_YEAR_DISP_YTD", 3));
            // PREV_YEAR_ADJ(9) is minus the 200 + 100 brought forward; SUM_PL_MTH(9) = −(1000 +
            // 400 + 250) = −1650, and SUM_CAPITAL_MTH(9) takes category 9's 90 off that to give
            // −1740.
            Assert.Equal(-300.0, Call(helper, "PREV_YEAR_ADJ", 9));
            Assert.Equal(-8000.0 + 300.0, Call(helper, "SUM_PL_YTD", 9));
            Assert.Equal(-1650.0, Call(helper, "SUM_PL_MTH", 9));
            Assert.Equal(-1740.0, Call(helper, "SUM_CAPITAL_MTH", 9));
            Assert.Equal(-8000.0, Call(helper, "SUM_CAPITAL_YTD", 9));
            // The category 6 and 7 amounts show in the current-asset sums at 7, while the sum at 6
            // is still 0.
            Assert.Equal(70.0, Call(helper, "SUM_CURR_ASSET_MTH", 7));
            Assert.Equal(80.0, Call(helper, "SUM_CURR_ASSET_YTD", 7));
            Assert.Equal(0.0, Call(helper, "SUM_CURR_ASSET_MTH", 6));
            Assert.Equal(70.0, Call(helper, "BS_CALC_MTH", 5));
            Assert.Equal(80.0, Call(helper, "BS_CALC_BF_YTD", 8));
            Assert.Equal(0.0, Call(helper, "BS_CALC_MTH", 9));

            var state = (IRequiresExpressionState)helper;
            object saved = state.State;
            // Adding 1000 to category 9 lowers the capital sum to −2740; Reset leaves it there,
            // and only restoring the saved state brings it back to −1740.
            Call(helper, "Add", false, 9, 1000.0, 0.0);
            Assert.Equal(-2740.0, Call(helper, "SUM_CAPITAL_MTH", 9));
            state.Reset();
            Assert.Equal(-2740.0, Call(helper, "SUM_CAPITAL_MTH", 9));
            state.State = saved;
            Assert.Equal(-1740.0, Call(helper, "SUM_CAPITAL_MTH", 9));
            // The restored state begins again at the saved category, so category 4 still passes through.
            Assert.Equal(5.0, Call(helper, "Add", false, 4, 5.0, 0.0));
            Assert.Equal(350.0, Call(helper, "PL_CALC_MTH", 9));
            // Category 10 has no entry, so Add throws KeyNotFoundException.
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => Call(helper, "Add", false, 10, 1.0, 0.0));
        }

        [Fact]
        public void AccumulatorKeepsARunningTotalThatCanBeSavedAndReset()
        {
            var accumulator = new Accumulator();
            accumulator.Add(2.5);
            // 2.5 + 7.5 = 10; after Reset the value is 0, and restoring the saved state resumes
            // from 10, so adding 1 gives 11.
            Assert.Equal(10.0, accumulator.Add(7.5));
            object saved = accumulator.State;
            accumulator.Reset();
            Assert.Equal(0.0, accumulator.Value());
            accumulator.State = saved;
            Assert.Equal(11.0, accumulator.Add(1));
        }

        [Fact]
        public void PricesApplyEachMethodConversionAndRounding()
        {
            var prices = new Prices();
            Rounder up = Rounder.CreateRounder(1, (int)Rounder.eDirection.Up, 0.05, 0);
            Rounder nearest = Rounder.CreateRounder(1, (int)Rounder.eDirection.Nearest, 0.05, 0);
            Rounder down = Rounder.CreateRounder(1, (int)Rounder.eDirection.Down, 0.05, 0);
            // Shared arguments: rate 1, then 40 (what the cost markup applies to) and 50 (what the
            // decreases and the sales markup apply to), no override, two decimals, and the given
            // rounder.
            Func<int, double, Rounder, double> price = (method, value, rounder) =>
                prices.CalculatePrice(method, value, 1, 40, 50, false, 0, 2, rounder);

            Assert.Equal(12.35, price((int)Prices.PricingMethod.PL_FIXED, 12.346, up), 9);
            Assert.Equal(50.0, price((int)Prices.PricingMethod.PL_STANDARD, 0, up), 9);
            // 10 percent off 50 is 45; 50 − 12.32 = 37.68 rounds up to 37.70 in 0.05 steps, 37.66
            // to nearest gives 37.65, 37.68 down gives 37.65, and a decrease of 60 would go
            // negative, so it gives 0.
            Assert.Equal(45.0, price((int)Prices.PricingMethod.PL_DECPERCENT, 10, up), 9);
            Assert.Equal(37.70, price((int)Prices.PricingMethod.PL_DECVALUE, 12.32, up), 9);
            Assert.Equal(37.65, price((int)Prices.PricingMethod.PL_DECVALUE, 12.34, nearest), 9);
            Assert.Equal(37.65, price((int)Prices.PricingMethod.PL_DECVALUE, 12.32, down), 9);
            Assert.Equal(0.0, price((int)Prices.PricingMethod.PL_DECVALUE, 60, up), 9);
            // 25 percent on 40 is 50; 50 + 12.34 = 52.34, to nearest 52.35; 12.34 percent on 50 is
            // 56.17, down to 56.15; PL_MAX rounds 12.34 down to 12.30.
            Assert.Equal(50.0, price((int)Prices.PricingMethod.PL_MARKUPCOST, 25, nearest), 9);
            Assert.Equal(52.35, price((int)Prices.PricingMethod.PL_MARKUPVALUE, 12.34, nearest), 9);
            Assert.Equal(56.15, price((int)Prices.PricingMethod.PL_MARKUPSALES, 12.34, down), 9);
            Assert.Equal(12.30, price((int)Prices.PricingMethod.PL_MAX, 12.34, down), 9);
            // With a zero step the rounder returns the value unchanged.
            Assert.Equal(12.34, Rounder.CreateRounder(1, 0, 0, 5).Round(12.34), 9);
            Assert.Equal(1.25, Rounder.CreateRounder(1, 2, 0.05, 0.05).Round(1.23), 9);

            // With the flag set, the given 9.99 comes back as is, untouched by the 1.2 rate.
            Assert.Equal(9.99, prices.CalculatePrice(1, 0, 1.2, 40, 50, true, 9.99, 2, up));
            // Rate 1.2 multiplies the result of 50 to 60, while a rate of 0 leaves 50.
            Assert.Equal(60.0, prices.CalculatePrice((int)Prices.PricingMethod.PL_MARKUPCOST, 25, 1.2, 40, 50, false, 0, 2, nearest), 9);
            Assert.Equal(50.0, prices.CalculatePrice(1, 0, 0, 40, 50, false, 0, 2, nearest), 9);
            // The rate applies once, to the price worked out in base currency.
            Assert.Equal(60.0, prices.CalculateCustomerListPrice(1, 0, 1.2, 40, 50, false, 0, 2, true, nearest), 9);
            // Both values of the extra flag give 60, and rate 0 again leaves 50.
            Assert.Equal(60.0, prices.CalculateCustomerListPrice(1, 0, 1.2, 40, 50, false, 0, 2, false, nearest), 9);
            Assert.Equal(50.0, prices.CalculateCustomerListPrice(1, 0, 0, 40, 50, false, 0, 2, true, nearest), 9);
        }

        [Fact]
        public void ForeignCurrencyConvertsBothWaysAndIgnoresATinyRate()
        {
            // Base to foreign multiplies by the rate and foreign to base divides by it; a rate as
            // tiny as 0.0000004, or a negative one, leaves the amount as it is.
            Assert.Equal(120.0, ForeignCurrency.BaseToForeign(1.2, 100), 9);
            Assert.Equal(100.0, ForeignCurrency.ForeignToBase(1.2, 120), 9);
            Assert.Equal(120.0, ForeignCurrency.ForeignToBase(0.0000004, 120));
            Assert.Equal(100.0, ForeignCurrency.BaseToForeign(-1, 100));
        }
    }
}
