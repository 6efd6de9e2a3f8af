/*
 * Keeps a running double total that Add grows, Value reads and Reset zeroes; State exposes that
 * same total, so callers can save it and restore it later.
 */
using System;
using Sage.Expressions;

namespace Sage.Expressions.Line50
{
    [FunctionLibrary(FunctionLibraryOptions.REST)]
    [System.Runtime.InteropServices.ComVisible(false)]
    public class Accumulator : IRequiresExpressionState        
    {
        double _val;

        public Accumulator()
        {
            _val = 0;
        }
        public double Add(double val)
        {
            _val += val;
            return _val;
        }

        public double Value()
        {
            return _val;
        }

        public void  Reset()
        {
 	        _val = 0;
        }

        public object State
        {
	        get
	        {
                return _val;
	        }
        	
	        set
	        {
                _val = Convert.ToDouble(value);
            }
        }
    }
}
