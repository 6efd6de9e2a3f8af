/*
 * Tests drive the legacy report converter from file to saved XML. Each helper conversion writes a
 * legacy file into a new temp folder named by a GUID: the ASCII header "LEGACYRP", one byte for
 * the legacy report type, a newline, then UTF-8 text lines. It then converts that file with
 * ReportReader.Convert, marks the result as a conversion, saves it with ReportFile.SaveToFile and
 * reads the XML back for the asserts. One test instead builds an engine report in memory and calls
 * ConvertReport.FinalizeConversion on it directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Sage.Reporting.Conversion;
using Sage.Reporting.Engine.Model;
using Sage.Reporting.Model;
using Xunit;

namespace Tests
{
    public class ConversionTests
    {
        /// <summary>
        /// Builds the legacy file and returns its full path; it creates the folder first, because a
        /// name may carry subfolders.
        /// </summary>
        internal static string WriteLegacy(string dir, string name, int type, params string[] lines)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The body is the lines joined by "\n" plus a trailing newline, so the last line is
            // terminated too.
            byte[] body = Encoding.UTF8.GetBytes(String.Join("\n", lines) + "\n");
            // The type goes in as a single byte, so only its low eight bits survive; for example,
            // 112 is written as byte 112 and 256 would be written as 0.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("LEGACYRP").Concat(new[] { (byte)type, (byte)'\n' }).Concat(body).ToArray());
            return path;
        }

        // Converts through the reader and saves as the batch converter does, then reads the saved XML.
        static XElement Convert(int type, params string[] lines)
        {
            // A fresh folder per call keeps the source and saved files of different conversions
            // apart.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            IReport report = ReportReader.Convert(WriteLegacy(dir, "report.srt", type, lines));
            // The asserts in TheSavedReportCarriesTheDataSourceAndTheConversionFlag depend on this
            // flag reaching the saved file as "IsConvert".
            report.Flags |= ReportFlags.IsConvert;
            ReportFile.SaveToFile(report, Path.Combine(dir, "report.report"));
            // The asserts read the file from disk, so they see only what the saver wrote, not the
            // in-memory report.
            return XElement.Load(Path.Combine(dir, "report.report"));
        }

        /// <summary>
        /// Counts Variable elements in document order across every page and section, so the index
        /// follows the order of the Variable lines in the legacy text.
        /// </summary>
        static XElement Variable(XElement report, int index)
        {
            return report.Descendants("Variable").ElementAt(index);
        }

        [Fact]
        public void LegacyNamesAreRewrittenInVariables()
        {
            // The thirteen variables are read back by position, 0 to 12, in the order they are
            // listed here.
            XElement report = Convert(0, "Kind=DataGrid", "Page", "Section=Detail|1|12|",
                "Variable=BOX5|None|AsIs|AUDIT_VAT.BOX_5",
                "Variable=MTH|None|AsIs|CATEGORY.DISP_MTH",
                "Variable=PLSUM|Sum|AsIs|CATEGORY.PL_CALC_MTH",
                "Variable=|None|AsIs|STOCK.QTY_TO_ORDER",
                "Variable=|None|AsIs|NOMINAL_LEDGER.PERIOD_BALANCE",
                "Variable=|None|AsIs|TAX_CODE.TAX_CODE_IN_BOX",
                "Variable=|None|AsIs|PRICE.SALES_PRICE",
                "Variable=|None|AsIs|SOP_ITEM.CUM_QTY_FREE_STOCK",
                "Variable=|None|AsIs|STOCK_CUST_PRICE.STOCK_CODE",
                "Variable=SALES|None|AsIs|STOCK.PERIOD_SALES",
                "Variable=|None|AsIs|CRITERIA.TRAN_PERIOD_TO",
                "Variable=|None|AsIs|STOCK_CUST_PRICE.CUSTOMER_PRICE",
                "Variable=|None|AsIs|CATEGORY.ACTUAL_MTH");

            // BOX_5 expands to boxes 1 and 2 minus box 4, and the variable is saved with 0 decimal
            // places.
            string box5 = Variable(report, 0).Element("Expression").Value;
            Assert.Equal("(((( AUDIT_VAT.VAT_BOX == 1) ? AUDIT_VAT.AMOUNT : 0.0) + (( AUDIT_VAT.VAT_BOX == 2) ? AUDIT_VAT.AMOUNT : 0.0)) - (( AUDIT_VAT.VAT_BOX == 4) ? AUDIT_VAT.AMOUNT : 0.0))", box5);
            Assert.Equal("0", (string)Variable(report, 0).Attribute("decimalPlaces"));

            XElement month = Variable(report, 1);
            Assert.StartsWith("Sage.Expressions.Line50.CategoryHelper.Add(false, CATEGORY.CATEGORY,", month.Element("Expression").Value);
            // The variable was given the name MTH but is saved under the legacy field's own name.
            Assert.Equal("CATEGORY.DISP_MTH", (string)month.Attribute("name"));
            Assert.Equal("2", (string)month.Attribute("decimalPlaces"));

            XElement calc = Variable(report, 2);
            Assert.Equal(" Sage.Expressions.Line50.CategoryHelper.PL_CALC_MTH(CATEGORY.CATEGORY) ", calc.Element("Expression").Value);
            // The legacy Sum is dropped to None because the helper call computes the value.
            Assert.Equal("None", (string)calc.Attribute("function"));

            Assert.Equal(" Max(STOCK.QTY_REORDER_LEVEL - (STOCK.QTY_IN_STOCK + STOCK.QTY_ON_ORDER - STOCK.QTY_ALLOCATED), STOCK.QTY_REORDER) ", Variable(report, 3).Element("Expression").Value);
            Assert.Equal("Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", 0, CRITERIA.BAL_PERIOD)", Variable(report, 4).Element("Expression").Value);
            Assert.StartsWith(" (AUDIT_VAT.VAT_BOX == 0.0) ?   (TRUE)", Variable(report, 5).Element("Expression").Value);
            string price = Variable(report, 6).Element("Expression").Value;
            Assert.Contains("CreateRounder(PRICE.ROUNDER_METHOD,PRICE.ROUNDER_DIRECTION,PRICE.ROUNDER_MULTIPLE_OF,PRICE.ROUNDER_ADJUSTMENT)", price);
            Assert.Contains("PRICE_LIST.HAS_STATIC_PRICES", price);
            Assert.Equal("2", (string)Variable(report, 6).Attribute("decimalPlaces"));
            // The free-stock text brings in SOP_ITEM.CUM_QTY_NOT_ALLOC, which the next pass expands.
            Assert.Equal(" STOCK.QTY_IN_STOCK - STOCK.QTY_ALLOCATED - Sum( SOP_ITEM.QTY_ORDER - SOP_ITEM.QTY_ALLOCATED - SOP_ITEM.QTY_DELIVERED)  ", Variable(report, 7).Element("Expression").Value);
            // A stock code read through STOCK_CUST_PRICE becomes the plain STOCK field.
            Assert.Equal("STOCK.STOCK_CODE", Variable(report, 8).Element("Expression").Value);
            Assert.StartsWith("STOCK.SALES_BF     * ((CRITERIA.TRAN_PERIOD_FROM  = 0", Variable(report, 9).Element("Expression").Value);
            // As with MTH, the given name SALES is replaced by the legacy field name.
            Assert.Equal("STOCK.PERIOD_SALES", (string)Variable(report, 9).Attribute("name"));
            Assert.StartsWith("FormatString(\"Month {0}, {1}\",CRITERIA.TRAN_PERIOD_TO,", Variable(report, 10).Element("Expression").Value);
            Assert.EndsWith("GROUP_PRICE : RoundDP (BaseToForeign (CURRENCY.RATE, STOCK.SALES_PRICE), 2)", Variable(report, 11).Element("Expression").Value);
            // Categories 1, 7, 8 and 9 take the credit side in the month, as they do in the year to date.
            Assert.Contains("(CATEGORY.CATEGORY in (1, 7, 8, 9)) ?      Credit(", Variable(report, 12).Element("Expression").Value);
        }

        [Fact]
        public void ANamedVariableWithAFunctionIsInlinedWhereAnotherElementRefersToIt()
        {
            // TOTAL has a function and PLAIN does not, and the section filter refers to TOTAL.
            XElement report = Convert(0, "Kind=DataGrid", "Page", "Section=Detail|1|12|TOTAL > 0",
                "Variable=TOTAL|Sum|AsIs|SALES.AMOUNT",
                "Variable=PLAIN|None|AsIs|SALES.NET",
                "Variable=DOUBLE|None|AsIs|TOTAL * 2 + PLAIN + SUB.TOTAL + TOTALS");
            // Only the bare name TOTAL is inlined, in parentheses: PLAIN stays a reference, and
            // SUB.TOTAL and TOTALS are left alone because they are not the whole name.
            Assert.Equal("(SALES.AMOUNT) * 2 + PLAIN + SUB.TOTAL + TOTALS", Variable(report, 2).Element("Expression").Value);
            // The inlining reaches a section's filter too, not only other variables.
            Assert.Equal("(SALES.AMOUNT) > 0", report.Descendants("Section").Single().Element("Filter").Value);
        }

        [Fact]
        public void APageOfPlainNamedVariablesIsStillRewritten()
        {
            XElement report = Convert(0, "Kind=DataGrid", "Page", "Section=Detail|1|12|", "Variable=BOX1|None|AsIs|AUDIT_VAT.BOX_1");
            // A page holding a single plain variable is still rewritten: BOX_1 becomes box 1's
            // amount.
            Assert.Equal("(( AUDIT_VAT.VAT_BOX == 1) ? AUDIT_VAT.AMOUNT : 0.0)", Variable(report, 0).Element("Expression").Value);
        }

        [Fact]
        public void SummedCategoryValuesDependOnTheReportType()
        {
            // The legacy type byte 11 changes how summed and plain category values are rewritten.
            XElement type11 = Convert(11, "Kind=DataGrid", "Page", "Section=Detail|1|12|", "Variable=|Sum|AsIs|CATEGORY.DISP_MTH",
                "Variable=|Sum|AsIs|CATEGORY.PRIOR_YEAR_CALC_MTH", "Variable=|None|AsIs|CATEGORY.PRIOR_YEAR_CALC_MTH",
                "Variable=|None|AsIs|CATEGORY.PRIOR_YEAR_CALC_YTD");
            // Under type 11 a summed DISP_MTH becomes a CategoryValue call, and its function is
            // saved as None.
            Assert.Equal("Sage.Expressions.Line50.CategoryHelper.CategoryValue(CATEGORY.CATEGORY)", Variable(type11, 0).Element("Expression").Value);
            Assert.Equal("None", (string)Variable(type11, 0).Attribute("function"));
            Assert.Equal("Sage.Expressions.Line50.CategoryHelper.PRIOR_YEAR_DISP_MTH(CATEGORY.CATEGORY)", Variable(type11, 1).Element("Expression").Value);
            Assert.StartsWith("((CATEGORY.CATEGORY IN (1, 2, 3, 4)) ?", Variable(type11, 2).Element("Expression").Value);
            Assert.Contains("(\"NOMINAL_LEDGER.PRIOR_YR_MTH\", 1, CRITERIA.TRAN_PERIOD_TO)", Variable(type11, 3).Element("Expression").Value);
            Assert.Equal("CATEGORY.PRIOR_YEAR_CALC_YTD", (string)Variable(type11, 3).Attribute("name"));

            // Under type 10 the same summed DISP_MTH keeps its field and its Sum.
            XElement type10 = Convert(10, "Kind=DataGrid", "Page", "Section=Detail|1|12|", "Variable=|Sum|AsIs|CATEGORY.DISP_MTH");
            Assert.Equal("CATEGORY.DISP_MTH", Variable(type10, 0).Element("Expression").Value);
            Assert.Equal("Sum", (string)Variable(type10, 0).Attribute("function"));
        }

        [Fact]
        public void AReportWithoutATypeIsFinalizedAsAPlainReport()
        {
            // The report is built by hand and gets no query attribute holding a legacy type, so
            // finalization runs without one.
            Sage.Reporting.Engine.Report report = new Sage.Reporting.Engine.Report();
            Page page = new Page();
            report.Pages.Add(page);
            Section section = new Section(SectionType.Detail);
            page.Sections.Add(section);
            section.Elements.Add(new Variable { Name = "BOX1", Expression = "AUDIT_VAT.BOX_1" });
            new Sage.Reporting.Conversion.Line50.ConvertReport().FinalizeConversion(report);
            // Even so, BOX_1 is expanded in place on the in-memory variable.
            Assert.Equal("(( AUDIT_VAT.VAT_BOX == 1) ? AUDIT_VAT.AMOUNT : 0.0)", ((Variable)section.Elements[0]).Expression);
        }

        [Fact]
        public void PeriodCriteriaBringATranPeriodCriterionUnlessOneExists()
        {
            // A month field of CATEGORY needs a period range, so a TRAN_PERIOD
            // IntegerBetweenCriterion with defaults 1 to 12 is added.
            XElement added = Convert(0, "Kind=DataGrid", "Page", "Section=Detail|1|12|", "Variable=|None|AsIs|CATEGORY.RAW_MTH");
            XElement criterion = added.Elements("Criterion").Single();
            Assert.Equal("TRAN_PERIOD", (string)criterion.Attribute("name"));
            Assert.Equal("IntegerBetweenCriterion", (string)criterion.Attribute("kind"));
            Assert.Equal("1", (string)criterion.Attribute("defaultLow"));
            Assert.Equal("12", (string)criterion.Attribute("defaultHigh"));

            // The criterion line's fields are kind, name, low and high. An existing TRAN_PERIOD is
            // kept as written, with a low of 3, and no second one is added.
            XElement kept = Convert(0, "Kind=DataGrid", "Criterion=IntegerBetween|TRAN_PERIOD|3|4", "Page", "Section=Detail|1|12|", "Variable=|None|AsIs|CATEGORY.RAW_YTD");
            Assert.Equal("3", (string)kept.Elements("Criterion").Single().Attribute("defaultLow"));

            // A field with no period part adds no criterion.
            XElement none = Convert(0, "Kind=DataGrid", "Page", "Section=Detail|1|12|", "Variable=|None|AsIs|STOCK.QTY_SHORT");
            Assert.Empty(none.Elements("Criterion"));
        }

        [Fact]
        public void PriceListTypesGetTheirTypeFilter()
        {
            // Type 112 with no filter of its own gets only the type join.
            Assert.Equal("PRICE.TYPE=PRICE_LIST.TYPE", Convert(112, "Kind=DataGrid").Element("Filter").Value);
            // Type 113 wraps the existing filter in parentheses before adding AND, so "or" still
            // binds only within the original condition.
            Assert.Equal("(A = 1 or B = 2) AND PRICE_LIST.TYPE=PRICE.TYPE", Convert(113, "Kind=DataGrid", "Filter=A = 1 or B = 2").Element("Filter").Value);
            // Type 114 gets no type filter, and the filter stays as written.
            Assert.Equal("A = 1", Convert(114, "Kind=DataGrid", "Filter=A = 1").Element("Filter").Value);
        }

        [Fact]
        public void CategoryReportsGroupTheFirstDetailSectionByCategory()
        {
            // Legacy section lines are type, then two numbers whose second becomes the saved
            // height, then a filter.
            XElement report = Convert(12, "Kind=DataGrid", "Page", "Section=PageHeader|1|10|",
                "Section=Detail|1|12|CATEGORY.CATEGORY < 9",
                "Variable=CATEGORY.TOTAL|None|AsIs|NOMINAL_LEDGER.BALANCE",
                "Variable=NAME|None|AsIs|CATEGORY.NAME",
                "Section=ReportFooter|1|14|",
                "Variable=GRAND|Sum|AsIs|NOMINAL_LEDGER.BALANCE",
                "Variable=COUNT|None|AsIs|NOMINAL_LEDGER.BALANCE");
            XElement[] sections = report.Descendants("Section").ToArray();
            // The first Detail section is split: a GroupHeader is added before it and a
            // GroupFooter after it, giving five sections.
            Assert.Equal(new[] { "PageHeader", "GroupHeader", "Detail", "GroupFooter", "ReportFooter" }, sections.Select(s => (string)s.Attribute("type")));
            // The group header groups by the category name.
            Assert.Equal("CATEGORY.NAME", sections[1].Element("GroupExpression").Value);
            // The group header and the detail are both hidden.
            Assert.Equal("false", (string)sections[1].Attribute("visible"));
            Assert.Equal("false", (string)sections[2].Attribute("visible"));
            // The detail's filter is moved to the footer, along with the detail's height of 12.
            Assert.Equal("", sections[2].Element("Filter").Value);
            Assert.Equal("CATEGORY.CATEGORY < 9", sections[3].Element("Filter").Value);
            Assert.Equal("12", (string)sections[3].Attribute("height"));
            XElement[] footer = sections[3].Elements("Variable").ToArray();
            // The footer takes over the detail's variables in their order.
            Assert.Equal(new[] { "CATEGORY.TOTAL", "NAME" }, footer.Select(v => (string)v.Attribute("name")));
            // CATEGORY.TOTAL was None in the legacy text but is saved as a Sum that resets at "3",
            // the footer's index in sections.
            Assert.Equal("Sum", (string)footer[0].Attribute("function"));
            Assert.Equal("3", (string)footer[0].Attribute("resetSection"));
            Assert.Equal("None", (string)footer[1].Attribute("function"));
            XElement[] summary = sections[4].Elements("Variable").ToArray();
            // In the report footer, the summed GRAND is evaluated at that same section index "3",
            // while COUNT, which has no function, gets no evaluateSection.
            Assert.Equal("3", (string)summary[0].Attribute("evaluateSection"));
            Assert.Null(summary[1].Attribute("evaluateSection"));
        }

        [Fact]
        public void SelectCriteriaGetTheProvidersLookup()
        {
            // The criterion line's fields are kind, name and the legacy lookup type.
            XElement report = Convert(0, "Kind=DataGrid", "Criterion=Select|CUSTOMER|1", "Criterion=Select|OTHER|99");
            XElement[] criteria = report.Elements("Criterion").ToArray();
            // Lookup type 1 gives the provider's SALES_LEDGER query, with NAME as the display
            // property and ACCOUNT_REF as the value property.
            Assert.Equal("SELECT SALES_LEDGER.ACCOUNT_REF, SALES_LEDGER.NAME FROM SALES_LEDGER", criteria[0].Element("Query").Value);
            Assert.Equal("NAME", criteria[0].Element("DisplayProperty").Value);
            Assert.Equal("ACCOUNT_REF", criteria[0].Element("ValueProperty").Value);
            // Type 99 has no lookup, so its query is saved empty.
            Assert.Equal("", criteria[1].Element("Query").Value);
        }

        [Fact]
        public void TheSavedReportCarriesTheDataSourceAndTheConversionFlag()
        {
            // The legacy type byte 7 is written into the file's header.
            XElement report = Convert(7, "Kind=Letter", "DataObject=SALES_LEDGER");
            // The data source name is set by the conversion; the legacy text does not supply it.
            Assert.Equal("SageLine50v13", (string)report.Attribute("dataSource"));
            Assert.Equal("IsConvert", (string)report.Attribute("flags"));
            Assert.Equal("Letter", (string)report.Attribute("kind"));
            // The first saved query attribute carries the legacy type byte, 7.
            Assert.Equal("7", (string)report.Element("QueryAttribute").Attribute("value"));
        }
    }
}
