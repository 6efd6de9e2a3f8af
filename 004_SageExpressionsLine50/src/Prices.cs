/*
 * Works out a price from a pricing-method code, a value, and cost and sales prices. Cost and sales
 * are first converted into the customer's currency unless a static price overrides them.
 * CalculatePrice converts and rounds these inputs, GetPrice applies the method through
 * GetPriceUnrounded and rounds the result, and CalculateCustomerListPrice can instead price in
 * base currency and convert afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace Sage.Expressions.Line50
{
    [FunctionLibrary(FunctionLibraryOptions.REST)]
    [System.Runtime.InteropServices.ComVisible(false)]
    public class Prices
    {
        /// <summary>
        /// Callers pass these ordinal values as iType; PL_MAX has no formula of its own.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(false)]
        public enum PricingMethod {
           PL_FIXED
         , PL_STANDARD
         , PL_DECPERCENT
         , PL_DECVALUE
         , PL_MARKUPCOST
         , PL_MARKUPVALUE
         , PL_MARKUPSALES
         , PL_MAX
        }

        /// <summary>
        /// Fixed prices are rounded by Math.Round to iDP places, which rounds midpoints to even;
        /// every other method goes through rounder.Round instead.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(false)]
        private double GetPrice(int iType, double value, double Cost, double Sales, int iDP, Rounder rounder)
        {
            if (iType != (int)PricingMethod.PL_FIXED)
            {
                double price = GetPriceUnrounded((PricingMethod)iType, value, Cost, Sales, iDP);
                return rounder.Round(price);
            }
            else
            {
                return Math.Round(GetPriceUnrounded((PricingMethod)iType, value, Cost, Sales, iDP), iDP);
            }
       	}

        [System.Runtime.InteropServices.ComVisible(false)]
        private double GetPriceUnrounded(PricingMethod iType, double Value, double Cost, double Sales, int DP)
        {
            double dfReturn;
            switch (iType)
            {
                case PricingMethod.PL_FIXED:
                    {
                        return Value;
                    }
                case PricingMethod.PL_STANDARD:
                    {
                        return Sales;
                    }
                case PricingMethod.PL_DECPERCENT:
                    {
                        return (Sales * (1 - (Value / 100)));
                    }
                case PricingMethod.PL_DECVALUE:
                    {
                        dfReturn = (Sales - Value);
                        // A deduction larger than the sales price is floored at zero, so Sales 5
                        // with Value 8 gives 0.
                        if (dfReturn < 0)
                        {
                            dfReturn = 0.0d;
                        }
                        return dfReturn;
                    }
                case PricingMethod.PL_MARKUPCOST:
                    {
                        return (Cost * (1 + (Value / 100)));
                    }
                case PricingMethod.PL_MARKUPVALUE:
                    {
                        return (Cost + Value);
                    }
                case PricingMethod.PL_MARKUPSALES:
                    {
                        return (Sales * (1 + (Value / 100)));
                    }
            }
            // Any code without a case, such as PL_MAX, returns Value unchanged.
            return Value;
        }

        /// <summary>
        /// A rate below the threshold is treated as 1, which matches the no-conversion rule in
        /// ForeignCurrency.
        /// </summary>
        public double CalculateCustomerListPrice(int iType, double value, double ExchangeRate, double PurchasePrice, double SalesPrice, bool bHasStaticPrices, double StaticPrice, int iDP, bool ConvertCurrency, Rounder rounder)
        {
            if (ExchangeRate < 0.0000005)
                ExchangeRate = 1;

            // A price to be converted is worked out in base currency, so the rate applies once.
            double price = CalculatePrice(iType, value, ConvertCurrency ? 1 : ExchangeRate, PurchasePrice, SalesPrice, bHasStaticPrices, StaticPrice, iDP, rounder);

            if (ConvertCurrency)
            {
                // The rounded base price is converted and then rounded again, so at rate 1.2 a
                // price of 10 becomes 12.
                double convertedPrice = ForeignCurrency.BaseToForeign(ExchangeRate, price);
                return Math.Round(convertedPrice, iDP);
            }

            return price;
        }

        public double CalculatePrice(int iType, double dfValue, double dfExchangeRate, double dfPurchasePrice, double dfSalesPrice, bool bHasStaticPrices, double StaticPrice, int iDP, Rounder rounder)
        {
            if (dfExchangeRate < 0.0000005)
                dfExchangeRate = 1;

            if (!bHasStaticPrices)
            {
                // Cost and sales are converted at the rate and rounded to iDP places before the
                // method formula uses them.
                return GetPrice(iType, dfValue, Math.Round(ForeignCurrency.BaseToForeign(dfExchangeRate, dfPurchasePrice), iDP), Math.Round(ForeignCurrency.BaseToForeign(dfExchangeRate, dfSalesPrice), iDP), iDP, rounder);
            }
            // A static price is returned as given, without conversion or rounding.
            return StaticPrice;
        }

    }
}
