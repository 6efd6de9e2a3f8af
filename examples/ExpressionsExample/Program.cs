// Example: does the expression engine's part for the Line50 function library. It registers the
// library, creates its classes as the engine does, feeds them nominal-ledger rows read from a data
// file and prints what the functions return.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Sage.Expressions;
using Sage.Expressions.Line50;

namespace ExpressionsExample
{
    /// <summary>
    /// A console run of the Line50 library classes, created and called by name through reflection;
    /// each call's result or exception text is printed.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Holds one instance per library class name for the whole run, so every call to the same
        /// library, and the later casts to IRequiresExpressionState, reach the same object and its
        /// accumulated state.
        /// </summary>
        static Dictionary<string, object> _libraries = new Dictionary<string, object>();

        // The engine creates one instance of each library class, public or not, and calls its
        // functions by name.
        static object Call(string library, string function, params object[] args)
        {
            // The instance is created only on the first call for a library and reused for every
            // later call.
            object instance;
            if (!_libraries.TryGetValue(library, out instance))
            {
                // Passing true makes GetType throw when the library name has no class in that
                // namespace, instead of returning null.
                Type type = typeof(Registration).Assembly.GetType("Sage.Expressions.Line50." + library, true);
                // The true argument lets Activator use a non-public parameterless constructor, so
                // library classes with hidden constructors can still be created.
                instance = _libraries[library] = Activator.CreateInstance(type, true);
            }
            try
            {
                // GetMethod without binding flags finds only public methods by name; the arguments
                // are boxed and passed in the order given to Call.
                return instance.GetType().GetMethod(function).Invoke(instance, args);
            }
            catch (TargetInvocationException e)
            {
                // An exception thrown inside the function comes back as text such as
                // "DivideByZeroException: Attempted to divide by zero.", so the run goes on and
                // prints it where the result would be.
                return e.InnerException.GetType().Name + ": " + e.InnerException.Message;
            }
        }

        /// <summary>
        /// The first line of the file holds the field names. Each later non-blank line becomes one
        /// environment, with its comma-separated values set against those names in the same order.
        /// </summary>
        static List<ExpressionEnvironment> ReadRows(string path)
        {
            string[] lines = File.ReadAllLines(path);
            string[] names = lines[0].Split(',');
            var rows = new List<ExpressionEnvironment>();
            foreach (string line in lines.Skip(1).Where(l => l.Trim().Length > 0))
            {
                var env = new ExpressionEnvironment();
                string[] values = line.Split(',');
                // Only as many values as there are names are read; a line with fewer values than
                // names throws IndexOutOfRangeException.
                for (int i = 0; i < names.Length; i++)
                    env.Set(names[i], Double.Parse(values[i], System.Globalization.CultureInfo.InvariantCulture));
                rows.Add(env);
            }
            return rows;
        }

        static void Main(string[] args)
        {
            // The first argument is the data file; without one, ledger.csv next to the executable
            // is used.
            string data = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ledger.csv");

            Console.WriteLine("Register: " + new Registration().Register());
            foreach (RegisteredLibrary library in ExpressionLibraryRegistry.Current.Registered)
                Console.WriteLine("  registered " + library.Filename + " (" + (library.Type == null ? "does not load" : library.Type.FullName) + ")");

            List<ExpressionEnvironment> rows = ReadRows(data);
            foreach (ExpressionEnvironment env in rows)
            {
                // Convert.ToInt32 rounds a double to the nearest whole number, with halves going
                // to the even neighbour: 2.5 gives 2 and 3.5 gives 4.
                int category = Convert.ToInt32(env.Fields["CATEGORY.CATEGORY"].Value);
                Console.WriteLine("Row of category " + category);
                Console.WriteLine("  PeriodAggregate BALANCE_MTH 0..13 = " + Call("Period", "PeriodAggregate", env, "NOMINAL_LEDGER.BALANCE_MTH", 0, 13));
                Console.WriteLine("  PeriodAggregate BALANCE_MTH 2..4 = " + Call("Period", "PeriodAggregate", env, "NOMINAL_LEDGER.BALANCE_MTH", 2, 4));
                Console.WriteLine("  PeriodAggregate BUDGET_MTH 0..13 = " + Call("Period", "PeriodAggregate", env, "NOMINAL_LEDGER.BUDGET_MTH", 0, 13));
                Console.WriteLine("  PeriodAggregate PRIOR_YR_MTH 0..13 = " + Call("Period", "PeriodAggregate", env, "NOMINAL_LEDGER.PRIOR_YR_MTH", 0, 13));
                Console.WriteLine("  PeriodValue BALANCE_MTH 5 = " + Call("Period", "PeriodValue", env, "NOMINAL_LEDGER.BALANCE_MTH", 5));
                Console.WriteLine("  DateFromPeriod 3 = " + Call("Period", "DateFromPeriod", env, 3));
                Console.WriteLine("  DateFromPeriod 13 = " + Call("Period", "DateFromPeriod", env, 13));

                // These casts unbox the result as double, so they expect PeriodAggregate to have
                // returned a double rather than an error string.
                double month = (double)Call("Period", "PeriodAggregate", env, "NOMINAL_LEDGER.BALANCE_MTH", 1, 1);
                double ytd = (double)Call("Period", "PeriodAggregate", env, "NOMINAL_LEDGER.BALANCE_MTH", 1, 12);
                double bf = Convert.ToDouble(env.Fields["NOMINAL_LEDGER.BALANCE_BF"].Value);
                // The first argument is false for the period-1 aggregate and true for the 1-to-12
                // aggregate, which also carries the row's BALANCE_BF; the month call passes 0.0 in
                // its place.
                Console.WriteLine("  CategoryHelper.Add month = " + Call("CategoryHelper", "Add", false, category, month, 0.0));
                Console.WriteLine("  CategoryHelper.Add ytd = " + Call("CategoryHelper", "Add", true, category, ytd, bf));
                // The return values of these three calls are dropped; they only add to the cached
                // CategoryHelper instance that CategoryValue and the named functions are called on
                // below. For example, month 250 adds a ratio of 25.
                Call("CategoryHelper", "AddRatio", false, category, month / 10);
                Call("CategoryHelper", "AddBudget", false, category, (double)Call("Period", "PeriodValue", env, "NOMINAL_LEDGER.BUDGET_MTH", 1));
                Call("CategoryHelper", "AddPriorYear", false, category, (double)Call("Period", "PeriodValue", env, "NOMINAL_LEDGER.PRIOR_YR_MTH", 1));
                Console.WriteLine("  Accumulator.Add = " + Call("Accumulator", "Add", month));
            }

            // This call creates CategoryHelper if the data file had no rows, so the cast of
            // _libraries["CategoryHelper"] further down always finds an entry.
            foreach (int category in new[] { 1, 2, 3, 4 })
                Console.WriteLine("CategoryValue(" + category + ") = " + Call("CategoryHelper", "CategoryValue", category));
            foreach (string function in new[] { "PL_CALC_MTH", "PL_CALC_YTD", "PL_RATIO_MTH", "BUDGET_CALC_MTH", "PY_PL_CALC_MTH", "PRIOR_YEAR_DISP_MTH" })
                Console.WriteLine(function + "(3) = " + Call("CategoryHelper", function, 3) + ", (9) = " + Call("CategoryHelper", function, 9));
            foreach (string function in new[] { "SUM_PL_MTH", "SUM_PL_YTD", "PREV_YEAR_ADJ", "SUM_CAPITAL_MTH", "SUM_CAPITAL_YTD" })
                Console.WriteLine(function + "(9) = " + Call("CategoryHelper", function, 9));
            foreach (string function in new[] { "BS_CALC_MTH", "BS_CALC_BF_YTD", "SUM_CURR_ASSET_MTH", "SUM_CURR_ASSET_YTD" })
                Console.WriteLine(function + "(7) = " + Call("CategoryHelper", function, 7) + ", (8) = " + Call("CategoryHelper", function, 8));

            // The State read here is put back after 1000 is added to category 9, so the two
            // SUM_CAPITAL_MTH lines show the value with that addition and after State is restored.
            var helper = (IRequiresExpressionState)_libraries["CategoryHelper"];
            object saved = helper.State;
            Call("CategoryHelper", "Add", false, 9, 1000.0, 0.0);
            Console.WriteLine("SUM_CAPITAL_MTH(9) after adding 1000 to category 9 = " + Call("CategoryHelper", "SUM_CAPITAL_MTH", 9));
            helper.State = saved;
            Console.WriteLine("SUM_CAPITAL_MTH(9) after restoring the state = " + Call("CategoryHelper", "SUM_CAPITAL_MTH", 9));

            // Accumulator is created only inside the row loop, so this lookup needs at least one
            // data row. Its State is saved before Reset and assigned back afterwards.
            var accumulator = (IRequiresExpressionState)_libraries["Accumulator"];
            object total = accumulator.State;
            accumulator.Reset();
            Console.WriteLine("Accumulator after Reset = " + Call("Accumulator", "Value"));
            accumulator.State = total;
            Console.WriteLine("Accumulator after restoring the state = " + Call("Accumulator", "Value"));

            string[] directions = { "up", "nearest", "down" };
            string[] methods = { "fixed", "standard", "percent off sales", "value off sales", "percent on cost", "value on cost", "percent on sales" };
            // Direction indexes 0, 1 and 2 are printed with the labels in directions. Each is
            // combined with every method index from 0 to 6, labelled by methods, so the run prints
            // 21 prices for the same 12.34 input.
            for (int direction = 0; direction < 3; direction++)
            {
                Rounder rounder = Rounder.CreateRounder(1, direction, 0.05, 0);
                for (int method = 0; method < methods.Length; method++)
                    Console.WriteLine("CalculatePrice " + methods[method] + ", rounded " + directions[direction] + " to 0.05: "
                        + Call("Prices", "CalculatePrice", method, 12.34, 1.0, 40.0, 50.0, false, 0.0, 2, rounder));
            }
            Rounder nearest = Rounder.CreateRounder(1, 1, 0.01, 0);
            // As the label says, the true flag and 9.99 give the static price case.
            Console.WriteLine("CalculatePrice with static price 9.99 = " + Call("Prices", "CalculatePrice", 1, 0.0, 1.0, 40.0, 50.0, true, 9.99, 2, nearest));
            // Method index 4 is the one labelled "percent on cost".
            Console.WriteLine("CalculatePrice percent on cost at rate 1.2 = " + Call("Prices", "CalculatePrice", 4, 25.0, 1.2, 40.0, 50.0, false, 0.0, 2, nearest));
            // The only difference between these two calls is the bool before the rounder, printed
            // as converted and not converted.
            Console.WriteLine("CalculateCustomerListPrice standard, converted at 1.2 = " + Call("Prices", "CalculateCustomerListPrice", 1, 0.0, 1.2, 40.0, 50.0, false, 0.0, 2, true, nearest));
            Console.WriteLine("CalculateCustomerListPrice standard, not converted = " + Call("Prices", "CalculateCustomerListPrice", 1, 0.0, 1.2, 40.0, 50.0, false, 0.0, 2, false, nearest));
            // ForeignCurrency is called directly rather than through Call, so an exception here,
            // including one from the zero rate below, is not turned into text and ends the run.
            Console.WriteLine("BaseToForeign(1.2, 100) = " + ForeignCurrency.BaseToForeign(1.2, 100));
            Console.WriteLine("ForeignToBase(1.2, 120) = " + ForeignCurrency.ForeignToBase(1.2, 120));
            Console.WriteLine("ForeignToBase(0, 120) = " + ForeignCurrency.ForeignToBase(0, 120));
        }
    }
}
