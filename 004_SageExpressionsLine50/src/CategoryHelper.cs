/*
 * Accumulates ledger balances into per-category totals held in static dictionaries keyed 0 to 9,
 * then derives profit-and-loss and balance-sheet subtotals from them. The four Add methods expect
 * rows in non-decreasing category order. They share one cursor and ignore any row whose category
 * is below it. The query methods only read the totals and return 0 for categories they do not
 * handle. Because the fields are static, every instance shares them: constructing an instance
 * zeroes them all, and the State property copies them out and back in so a run can be snapshotted
 * and restored.
 */
using System.Collections.Generic;
using Sage.Expressions;

namespace Sage.Expressions.Line50
{
    [FunctionLibrary(FunctionLibraryOptions.Private)]
    class CategoryHelper : IRequiresExpressionState
    {
        /// <summary>
        /// Snapshot of every static total plus the cursor; each dictionary in it is a separate copy
        /// made by the State getter.
        /// </summary>
        class State
        {
            public Dictionary<int, double> BalancesYTD;
            public Dictionary<int, double> BalancesBF;
            public Dictionary<int, double> Balances;
            public Dictionary<int, double> Ratio;
            public Dictionary<int, double> RatioYTD;
            public Dictionary<int, double> Budget;
            public Dictionary<int, double> BudgetYTD;
            public Dictionary<int, double> PriorYear;
            public Dictionary<int, double> PriorYearYTD;
            public int CurrentCategory;
        }

        /// <summary>
        /// Year-to-date totals, fed only by the YTD branch of Add.
        /// </summary>
        private static Dictionary<int, double> _CategoryBalancesYTD;
        /// <summary>
        /// Brought-forward totals, also fed only by the YTD branch of Add, from its BFBalance
        /// argument.
        /// </summary>
        private static Dictionary<int, double> _CategoryBalancesBF;

        // Balances
        // Category 1 - Sales
        // Category 2 - Cost of sales
        // Category 3 - Gross Profit
        // Category 4 - Overheads
        // Category 5 - Fixed Assets
        // Category 6 - Current Assets
        // Category 7 - Stocks
        // Category 8 - Liabilities
        // Category 9 - Capital & Reserves

        private static Dictionary<int, double> _CategoryBalances;
        /// <summary>
        /// Period ratio totals fed by AddRatio when bIsYTD is false.
        /// </summary>
        private static Dictionary<int, double> _CategoryRatio;
        /// <summary>
        /// Year-to-date ratio totals fed by AddRatio when bIsYTD is true.
        /// </summary>
        private static Dictionary<int, double> _CategoryRatioYTD;
        /// <summary>
        /// Period budget totals fed by AddBudget.
        /// </summary>
        private static Dictionary<int, double> _CategoryBudget;
        private static Dictionary<int, double> _CategoryBudgetYTD;
        /// <summary>
        /// Prior-year period totals fed by AddPriorYear.
        /// </summary>
        private static Dictionary<int, double> _CategoryPriorYear;
        private static Dictionary<int, double> _CategoryPriorYearYTD;
        /// <summary>
        /// Cursor shared by all four Add methods. It starts at 1 and only moves upward, so category
        /// 0 is never accumulated unless a restored State lowers it.
        /// </summary>
        private static int _CurrentCategory;

        object IRequiresExpressionState.State
        {
            get
            {
                // Each dictionary is copied, so later Add calls cannot alter a snapshot that has
                // already been handed out.
                State state = new State();
                state.BalancesYTD = new Dictionary<int, double>(_CategoryBalancesYTD);
                state.BalancesBF = new Dictionary<int, double>(_CategoryBalancesBF);
                state.Balances = new Dictionary<int, double>(_CategoryBalances);
                state.Ratio = new Dictionary<int, double>(_CategoryRatio);
                state.RatioYTD = new Dictionary<int, double>(_CategoryRatioYTD);
                state.Budget = new Dictionary<int, double>(_CategoryBudget);
                state.BudgetYTD = new Dictionary<int, double>(_CategoryBudgetYTD);
                state.PriorYear = new Dictionary<int, double>(_CategoryPriorYear);
                state.PriorYearYTD = new Dictionary<int, double>(_CategoryPriorYearYTD);
                state.CurrentCategory = _CurrentCategory;
                return state;
            }

            set
            {
                // A value that is not this nested State type throws InvalidCastException. Copying
                // again keeps the caller's snapshot independent of later accumulation.
                State state = (State)value;
                _CategoryBalancesYTD = new Dictionary<int, double>(state.BalancesYTD);
                _CategoryBalancesBF = new Dictionary<int, double>(state.BalancesBF);
                _CategoryBalances = new Dictionary<int, double>(state.Balances);
                _CategoryRatio = new Dictionary<int, double>(state.Ratio);
                _CategoryRatioYTD = new Dictionary<int, double>(state.RatioYTD);
                _CategoryBudget = new Dictionary<int, double>(state.Budget);
                _CategoryBudgetYTD = new Dictionary<int, double>(state.BudgetYTD);
                _CategoryPriorYear = new Dictionary<int, double>(state.PriorYear);
                _CategoryPriorYearYTD = new Dictionary<int, double>(state.PriorYearYTD);
                _CurrentCategory = state.CurrentCategory;
            }
        }

        /// <summary>
        /// Leaves the totals and the cursor untouched; only the constructor or the State setter
        /// resets them.
        /// </summary>
        public void Reset()
        {
        }

        /// <summary>
        /// Rebinds the static fields, so creating any instance wipes the totals that other
        /// instances were building.
        /// </summary>
        public CategoryHelper()
        {
            _CategoryBalances = new Dictionary<int, double>();
            _CategoryBalancesBF = new Dictionary<int, double>();
            _CategoryBalancesYTD = new Dictionary<int,double>();
            _CategoryRatio = new Dictionary<int, double>();
            _CategoryRatioYTD = new Dictionary<int, double>();
            _CategoryBudget = new Dictionary<int, double>();
            _CategoryBudgetYTD = new Dictionary<int, double>();
            _CategoryPriorYear = new Dictionary<int, double>();
            _CategoryPriorYearYTD = new Dictionary<int, double>();

            // Keys 0 to 9 are seeded so that += and the readers find every category. A category
            // outside this range throws KeyNotFoundException in both the Add and the query
            // methods.
            for (int i=0;i<10;i++)
            {
                _CategoryBalances.Add(i, 0);
                _CategoryBalancesBF.Add(i, 0);
                _CategoryBalancesYTD.Add(i, 0);
                _CategoryRatio.Add(i, 0);
                _CategoryRatioYTD.Add(i, 0);
                _CategoryBudget.Add(i, 0);
                _CategoryBudgetYTD.Add(i, 0);
                _CategoryPriorYear.Add(i, 0);
                _CategoryPriorYearYTD.Add(i, 0);
            }
            
            _CurrentCategory = 1;
        }

        /// <summary>
        /// Adds Balance to the period total, or to the YTD and brought-forward totals, and returns
        /// Balance unchanged whether or not it was counted. Example: with the cursor at 4,
        /// Add(false, 3, 100, 0) returns 100 and adds nothing; Add(false, 6, 100, 0) then moves the
        /// cursor to 6 and adds 100 to period total 6.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double Add(bool bIsYTD, int Category, double Balance, double BFBalance)
        {
            // A category lower than the cursor is treated as already passed, so out-of-order rows
            // are dropped, not added.
            if (Category < _CurrentCategory)
            {
                return Balance;
            }
            else if (Category > _CurrentCategory)
            {
                // Moving the cursor here also affects AddPriorYear, AddRatio and AddBudget, which
                // test the same field.
                _CurrentCategory = Category;
            }
            if (bIsYTD)
            {
                _CategoryBalancesYTD[Category] += Balance;
                // BFBalance only counts on YTD calls; the period branch ignores it.
                _CategoryBalancesBF[Category] += BFBalance;
            }
            else
            {
                _CategoryBalances[Category] += Balance;
            }
            return Balance;
        }
        
        /// <summary>
        /// Applies the same cursor rule as Add and routes Balance into the prior-year period or YTD
        /// total.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double AddPriorYear(bool bIsYTD, int Category, double Balance)
        {
            if (Category < _CurrentCategory)
            {
                return Balance;
            }
            else if (Category > _CurrentCategory)
            {
                _CurrentCategory = Category;
            }
            if (bIsYTD)
            {
                _CategoryPriorYearYTD[Category] += Balance;
            }
            else
            {
                _CategoryPriorYear[Category] += Balance;
            }
            return Balance;
        }

        /// <summary>
        /// The test on bIsYTD is written the other way round from Add, but the routing is the same:
        /// false goes to the period ratio total and true to the YTD ratio total.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double AddRatio(bool bIsYTD, int Category, double Balance)
        {
            if (Category < _CurrentCategory)
            {
                return Balance;
            }
            else if (Category > _CurrentCategory)
            {
                _CurrentCategory = Category;
            }
            if (!bIsYTD)
            {
                _CategoryRatio[Category] += Balance;
            }
            else
            {
                _CategoryRatioYTD[Category] += Balance;
            }
            return Balance;
        }
        
        /// <summary>
        /// Applies the same cursor rule as Add, routing false to the period budget total and true
        /// to the YTD budget total.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double AddBudget(bool bIsYTD, int Category, double Balance)
        {
            if (Category < _CurrentCategory)
            {
                return Balance;
            }
            else if (Category > _CurrentCategory)
            {
                _CurrentCategory = Category;
            }
            if (!bIsYTD)
            {
                _CategoryBudget[Category] += Balance;
            }
            else
            {
                _CategoryBudgetYTD[Category] += Balance;
            }
            return Balance;
        }

        /// <summary>
        /// Returns the period total for one category without moving the cursor.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double CategoryValue(int Category)
        {
            return _CategoryBalances[Category];
        }

        /// <summary>
        /// Returns the brought-forward total for one category; it only grows through YTD calls to
        /// Add.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double CategoryValueBF(int Category)
        {
            return _CategoryBalancesBF[Category];
        }

        /// <summary>
        /// Only category 7 gets a value: the YTD totals of 6 and 7 combined, so 300 and 50 give
        /// 350. Any other category gives 0.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double SUM_CURR_ASSET_YTD(int Category)
        {
            if (Category == 7)
            {
                return _CategoryBalancesYTD[6] + _CategoryBalancesYTD[7];
            }
            return 0.0;
        }

        /// <summary>
        /// Period counterpart of SUM_CURR_ASSET_YTD, likewise non-zero only for category 7.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double SUM_CURR_ASSET_MTH(int Category)
        {
            if (Category == 7)
            {
                return _CategoryBalances[6] + _CategoryBalances[7];
            }
            return 0.0;
       }

        /// <summary>
        /// Categories 5 to 7 return the combined YTD total of 5, 6 and 7, and category 8 also adds
        /// 8. Example: 5=1000, 6=300, 7=50, 8=-400 give 1350 for 5 to 7 and 950 for 8.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double BS_CALC_BF_YTD(int Category)
        {
            switch (Category)
	        {
                case 5:
                case 6:
                case 7:             
        		    return _CategoryBalancesYTD[5]
                        + _CategoryBalancesYTD[6]
                        + _CategoryBalancesYTD[7];
                case 8:
        		    return _CategoryBalancesYTD[5]
                        + _CategoryBalancesYTD[6]
                        + _CategoryBalancesYTD[7]
                        + _CategoryBalancesYTD[8];
                default:
                    return 0;
	        }
        }

        /// <summary>
        /// Period counterpart of BS_CALC_BF_YTD, using the same category grouping.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double BS_CALC_MTH(int Category)
        {
            switch (Category)
	        {
                case 5:
                case 6:
                case 7:             
        		    return _CategoryBalances[5]
                        + _CategoryBalances[6]
                        + _CategoryBalances[7];
                case 8:
        		    return _CategoryBalances[5]
                        + _CategoryBalances[6]
                        + _CategoryBalances[7]
                        + _CategoryBalances[8];
                default:
                    return 0;
	        }
        }

        /// <summary>
        /// Only category 9 is non-zero. Example: YTD categories 1 to 4 summing to -500 and
        /// brought-forward 1 to 4 summing to -200 give 500 minus PREV_YEAR_ADJ's 200, so 300.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double SUM_PL_YTD(int Category) 
        {
            if (Category == 9)
            {
                return -(_CategoryBalancesYTD[2]
                    + _CategoryBalancesYTD[3]
                    + _CategoryBalancesYTD[4]
                    + _CategoryBalancesYTD[1])
                    - PREV_YEAR_ADJ(Category);
            }
            return 0.0;
        }

        /// <summary>
        /// Negated period sum of categories 1 to 4 for category 9, with no brought-forward
        /// adjustment.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double SUM_PL_MTH(int Category)
        {
            if (Category == 9)
            {
                return -(_CategoryBalances[2]
                    + _CategoryBalances[3]
                    + _CategoryBalances[4]
                    + _CategoryBalances[1]);
            }
            return 0.0;
        }

        /// <summary>
        /// Negated brought-forward sum of categories 1 to 4, only for category 9; SUM_PL_YTD
        /// subtracts it.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double PREV_YEAR_ADJ(int Category)
        {
            if (Category == 9)
            {
                return -(_CategoryBalancesBF[1]
                    + _CategoryBalancesBF[2]
                    + _CategoryBalancesBF[3]
                    + _CategoryBalancesBF[4]);
            }
            return 0.0;
        }

        /// <summary>
        /// Like SUM_PL_MTH but also includes category 9's own period total inside the negation.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double SUM_CAPITAL_MTH(int Category)
        {
            if (Category == 9)
            {
                return -(_CategoryBalances[1]
                    + _CategoryBalances[9]
                    + _CategoryBalances[2]
                    + _CategoryBalances[3]
                    + _CategoryBalances[4]);
            }
            return 0.0;
        }

        /// <summary>
        /// YTD counterpart of SUM_CAPITAL_MTH, again including category 9.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double SUM_CAPITAL_YTD(int Category)
        {
            if (Category == 9)
            {
                return -(_CategoryBalancesYTD[1]
                    + _CategoryBalancesYTD[9]
                    + _CategoryBalancesYTD[2]
                    + _CategoryBalancesYTD[3]
                    + _CategoryBalancesYTD[4]);
            }
            return 0.0;
        }

        /// <summary>
        /// Category 3 subtracts 2 and 3 from 1, and category 9 also subtracts 4. Example: 1=1000,
        /// 2=400, 3=100, 4=200 give 500 for 3 and 300 for 9.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double PL_CALC_MTH(int Category)
        {
            if (Category == 3)
            {
                return _CategoryBalances[1]
                    - _CategoryBalances[2]
                    - _CategoryBalances[3];
            }
            else if (Category == 9)
            {
                return _CategoryBalances[1]
                    - _CategoryBalances[2]
                    - _CategoryBalances[3]
                    - _CategoryBalances[4];
            }
            return 0.0;
        }

        /// <summary>
        /// Same shape as PL_CALC_MTH over the YTD totals.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double PL_CALC_YTD(int Category)
        {
            if (Category == 3)
            {
                return _CategoryBalancesYTD[1]
                    - _CategoryBalancesYTD[2]
                    - _CategoryBalancesYTD[3];
            }
            else if (Category == 9)
            {
                return _CategoryBalancesYTD[1]
                    - _CategoryBalancesYTD[2]
                    - _CategoryBalancesYTD[3]
                    - _CategoryBalancesYTD[4];
            }
            return 0.0;
        }

        /// <summary>
        /// Unlike PRIOR_YEAR_DISP_MTH, this adds the prior-year categories together: 1=1000, 2=400,
        /// 3=100 give 1500 for category 3, and 9 adds category 4 as well.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double PY_PL_CALC_MTH(int Category)
        {
            if (Category == 3)
            {
                return _CategoryPriorYear[1]
                    + _CategoryPriorYear[2]
                    + _CategoryPriorYear[3];
            }
            else if (Category == 9)
            {
                return _CategoryPriorYear[1]
                    + _CategoryPriorYear[2]
                    + _CategoryPriorYear[3]
                    + _CategoryPriorYear[4];
            }
            return 0.0;
        }       

        /// <summary>
        /// Additive like PY_PL_CALC_MTH, over the prior-year YTD totals.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double PY_PL_CALC_YTD(int Category)
        {
            if (Category == 3)
            {
                return _CategoryPriorYearYTD[1]
                    + _CategoryPriorYearYTD[2]
                    + _CategoryPriorYearYTD[3];
            }
            else if (Category == 9)
            {
                return _CategoryPriorYearYTD[1]
                    + _CategoryPriorYearYTD[2]
                    + _CategoryPriorYearYTD[3]
                    + _CategoryPriorYearYTD[4];
            }
            return 0.0;
        }

        /// <summary>
        /// Same subtraction shape as PL_CALC_MTH, over the period ratio totals.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double PL_RATIO_MTH(int Category)
        {
            if (Category == 3)
            {
                return _CategoryRatio[1]
                    - _CategoryRatio[2]
                    - _CategoryRatio[3];
            }
            else if (Category == 9)
            {
                return _CategoryRatio[1]
                    - _CategoryRatio[2]
                    - _CategoryRatio[3]
                    - _CategoryRatio[4];
            }
            return 0.0;
        }

        /// <summary>
        /// Same subtraction shape, over the YTD ratio totals.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double PL_RATIO_YTD(int Category)
        {
            if (Category == 3)
            {
                return _CategoryRatioYTD[1]
                    - _CategoryRatioYTD[2]
                    - _CategoryRatioYTD[3];
            }
            else if (Category == 9)
            {
                return _CategoryRatioYTD[1]
                    - _CategoryRatioYTD[2]
                    - _CategoryRatioYTD[3]
                    - _CategoryRatioYTD[4];
            }
            return 0.0;
        }

        /// <summary>
        /// Same subtraction shape, over the period budget totals.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double BUDGET_CALC_MTH(int Category)
        {
            if (Category == 3)
            {
                return _CategoryBudget[1]
                    - _CategoryBudget[2]
                    - _CategoryBudget[3];
            }
            else if (Category == 9)
            {
                return _CategoryBudget[1]
                    - _CategoryBudget[2]
                    - _CategoryBudget[3]
                    - _CategoryBudget[4];
            }
            return 0.0;
        }

        /// <summary>
        /// Same subtraction shape, over the YTD budget totals.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double BUDGET_CALC_YTD(int Category)
        {
            if (Category == 3)
            {
                return _CategoryBudgetYTD[1]
                    - _CategoryBudgetYTD[2]
                    - _CategoryBudgetYTD[3];
            }
            else if (Category == 9)
            {
                return _CategoryBudgetYTD[1]
                    - _CategoryBudgetYTD[2]
                    - _CategoryBudgetYTD[3]
                    - _CategoryBudgetYTD[4];
            }
            return 0.0;
        }

        /// <summary>
        /// Same subtraction shape, over the prior-year period totals.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double PRIOR_YEAR_DISP_MTH(int Category)
        {
            if (Category == 3)
            {
                return _CategoryPriorYear[1]
                    - _CategoryPriorYear[2]
                    - _CategoryPriorYear[3];
            }
            else if (Category == 9)
            {
                return _CategoryPriorYear[1]
                    - _CategoryPriorYear[2]
                    - _CategoryPriorYear[3]
                    - _CategoryPriorYear[4];
            }
            return 0.0;
        }

        /// <summary>
        /// Same subtraction shape, over the prior-year YTD totals.
        /// </summary>
        [NumericalSchemaDetails(2)]
        public double PRIOR_YEAR_DISP_YTD(int Category)
        {
            if (Category == 3)
            {
                return _CategoryPriorYearYTD[1]
                    - _CategoryPriorYearYTD[2]
                    - _CategoryPriorYearYTD[3];
            }
            else if (Category == 9)
            {
                return _CategoryPriorYearYTD[1]
                    - _CategoryPriorYearYTD[2]
                    - _CategoryPriorYearYTD[3]
                    - _CategoryPriorYearYTD[4];
            }
            return 0.0;
        }
    }
}
