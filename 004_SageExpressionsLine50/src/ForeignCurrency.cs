/*
 * Converts amounts between base and foreign currency at a rate of foreign units per base unit. A
 * rate below 0.0000005, including zero and negative rates, leaves the amount unchanged.
 */
using Sage.Expressions;

namespace Sage.Expressions.Line50
{
	[FunctionLibrary(FunctionLibraryOptions.REST)]
	[System.Runtime.InteropServices.ComVisible(false)]
	public class ForeignCurrency 
	{
		public static double BaseToForeign(double Rate, double BaseValue)
        {
            if (Rate < 0.0000005)
            {
               return BaseValue;
            }
            return (BaseValue * Rate);
        }

        /// <summary>
        /// Division reverses BaseToForeign: at rate 2, 20 foreign gives 10 base. The threshold
        /// keeps zero out of the divisor.
        /// </summary>
        public static double ForeignToBase(double Rate, double ForeignValue)
        {
            if (Rate < 0.0000005)
            {
               return ForeignValue;
            }
            return (ForeignValue / Rate);
        }
    }
}
