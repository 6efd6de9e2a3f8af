/*
 * Reads nominal-ledger values from the expression environment by joining a prefix and a period
 * number into a field name. It also maps a period number onto the first day of its month in the
 * company's financial year. PeriodAggregate sums an inclusive span of periods, where 0 and 13
 * stand for the brought-forward and future fields, while PeriodValue reads a single period. The
 * RequiredField attributes list the company and ledger fields these lookups can reach.
 */
using System;
using Sage.Expressions;

namespace Sage.Expressions.Line50
{
	[FunctionLibrary(FunctionLibraryOptions.REST)]
	[System.Runtime.InteropServices.ComVisible(false)]
	public class Period
	{
		/// <summary>
		/// Period 1 is month START_MONTH of FINANCIAL_YEAR. Example: with start month 10, period 4
		/// adds 3 months and lands on month 1 of the next year.
		/// </summary>
		[RequiredField("COMPANY.START_MONTH")]
		[RequiredField("COMPANY.FINANCIAL_YEAR")]
		public DateTime DateFromPeriod(IExpressionEnvironment env, int Period)
		{
			// This date is built before the range check, so a company month outside 1 to 12 makes
			// DateTime throw even when Period is valid.
			DateTime dateFrom = new DateTime(Convert.ToInt32(env.Fields["COMPANY.FINANCIAL_YEAR"].Value), Convert.ToInt32(env.Fields["COMPANY.START_MONTH"].Value), 1);
			if (Period > 0 && Period < 13)
			{
				return dateFrom.AddMonths(Period - 1);
			}
			// Period 0, period 13 and negative periods are all rejected here.
			throw new System.ArgumentOutOfRangeException("Period", "Period must be between 1 and 12");
		}

		/// <summary>
		/// Example: prefix NOMINAL_LEDGER.BALANCE_MTH with From 0 and To 3 reads BALANCE_BF plus
		/// BALANCE_MTH1 to BALANCE_MTH3. With To 13 it also adds BALANCE_FUTURE and stops the loop
		/// at 12.
		/// </summary>
		[NumericalSchemaDetails(2)]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH11")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_BF")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH1")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH2")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH3")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH4")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH5")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH6")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH7")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH8")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH9")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH10")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH12")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH12")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_FUTURE")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH1")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH2")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH3")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH4")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH5")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH6")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH7")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH8")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH9")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH10")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH11")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH12")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH1")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH2")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH3")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH4")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH5")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH6")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH7")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH8")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH9")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH10")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH11")]
		public double PeriodAggregate(IExpressionEnvironment env, string Prefix, int From, int To)
		{
			double currentSum = 0;
			if (From == 0)
			{
				string field = "";
				// Prior-year and budget prefixes get no brought-forward value, so period 0 adds
				// nothing for them, but From still moves to 1.
				if (!Prefix.Contains("PRIOR_YR_MTH") && !Prefix.Contains("BUDGET_MTH"))
				{
					if (Prefix.EndsWith("_MTH"))
					{
						// Replace changes every _MTH in the prefix, so BALANCE_MTH becomes
						// BALANCE_BF.
						field = Prefix.Replace("_MTH", "_BF");
					}
					else
					{
						// A prefix without the _MTH ending simply gets _BF appended.
						field = Prefix + "_BF";
					}
					currentSum += Convert.ToDouble(env.Fields[field].Value);
				}
				// Moving From past 0 stops the loop from reading a field named prefix plus 0.
				From += 1;
			}
			if (To == 13)
			{
				string field = "";
				if (!Prefix.Contains("PRIOR_YR_MTH") && !Prefix.Contains("BUDGET_MTH"))
				{
					if (Prefix.EndsWith("_MTH"))
					{
						// Builds the future field the same way, for example BALANCE_MTH becomes
						// BALANCE_FUTURE.
						field = Prefix.Replace("_MTH", "_FUTURE");
					}
					else
					{
						field = Prefix + "_FUTURE";
					}
					currentSum += Convert.ToDouble(env.Fields[field].Value);
				}
				// Likewise stops the loop from reading a field named prefix plus 13.
				To -= 1;
			}
			// If From is greater than To the loop does not run, and the result is whatever the 0
			// and 13 steps added, or 0.
			for(int i=From;i<=To;i++)
			{
				string field = Prefix + i.ToString();
				currentSum += Convert.ToDouble(env.Fields[field].Value);
			}
			return currentSum;
		}

		/// <summary>
		/// Reads exactly prefix plus PeriodID with no special handling of 0 or 13, so PeriodID 0
		/// looks up prefix plus 0.
		/// </summary>
		[NumericalSchemaDetails(2)]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH2")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH10")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH4")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH5")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH6")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH7")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH8")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH9")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH10")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH11")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH9")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH1")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH1")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH3")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH4")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH5")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH6")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH7")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH8")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH9")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH10")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH11")]
		[RequiredField("NOMINAL_LEDGER.BUDGET_MTH12")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH12")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH11")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH12")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH1")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH2")]
		[RequiredField("NOMINAL_LEDGER.BALANCE_MTH3")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH2")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH3")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH4")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH5")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH6")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH7")]
		[RequiredField("NOMINAL_LEDGER.PRIOR_YR_MTH8")]
		public double PeriodValue(IExpressionEnvironment env, string Prefix, int PeriodID)
		{
			string field = Prefix + PeriodID.ToString();
			return Convert.ToDouble(env.Fields[field].Value);
		}
	}
}
