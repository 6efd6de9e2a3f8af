/*
 * Rounds a value to a multiple in a chosen direction and then adds a fixed adjustment, using state
 * set by the factory method.
 */
using System;
using Sage.Expressions;

namespace Sage.Expressions.Line50
{
	[FunctionLibrary(default(FunctionLibraryOptions))]
	[System.Runtime.InteropServices.ComVisibleAttribute(false)]
	public class Rounder
	{
		[System.Runtime.InteropServices.ComVisibleAttribute(false)]
		public enum eMethod
		{
			DecimalPlaces,
			MultipleOf
		}
		[System.Runtime.InteropServices.ComVisibleAttribute(false)]
		public enum eDirection
		{
			Up,
			Nearest,
			Down
		}
		
		eDirection _direction;
		double _multipleOf;
		double _adjustment;

		public static Rounder CreateRounder(int method, int direction, double multipleOf, double adjustment)
		{
			Rounder rounder = new Rounder();

			rounder._direction = (eDirection)direction;
			rounder._multipleOf = multipleOf;
			rounder._adjustment = adjustment;

			return rounder;
		}
		
		public double Round(double dfValue)
		{
			// A zero, negative or near-zero multiple returns the input unchanged, which also
			// avoids dividing by zero.
			if (_multipleOf <= 5e-323) 
				return dfValue;

			// With multipleOf 0.05 and value 1.23, the quotient is 24.6: Up gives 1.25, Nearest
			// floors 25.1 to 25 for 1.25, and Down gives 1.2, each before the adjustment is added.
			switch (_direction)
			{
				case eDirection.Up:
					return _adjustment + _multipleOf * System.Math.Ceiling(dfValue / _multipleOf);
				case eDirection.Nearest:
					return _adjustment + _multipleOf * System.Math.Floor((dfValue / _multipleOf) + 0.5);
				case eDirection.Down:
				// A direction value outside the enum rounds down.
				default:
					return _adjustment + _multipleOf * System.Math.Floor(dfValue / _multipleOf);
			}
		}
	}

}
