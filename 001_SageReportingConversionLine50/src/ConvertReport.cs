/*
 * Rewrites a report after its base conversion so that it works against the new data model.
 * FinalizeConversion walks every page, section and expression element of the report. For each
 * formula it inlines the formulas of the named elements it refers to, then rewrites legacy field
 * names into formulas over the new tables. ConvertExpressionInternal applies an ordered list of
 * text rules in repeated passes until a pass makes no counted change, and some rules also rename
 * the element, switch its aggregate function off or cap its decimal places. The report type, read
 * from the "Type" query attribute, is kept in a field that steers several rules and, for type 12,
 * a regrouping of the first page's detail section.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Sage.Designer.Model;
using Sage.Reporting.Model;
using Sage.Expressions;

using ReportModel  =  Sage.Reporting.Model;
using EngineModel = Sage.Reporting.Engine.Model;
using Sage.Query.Engine.DataProvider.Line50;

namespace Sage.Reporting.Conversion.Line50
{
  /// <summary>
  /// Conversion from Reports V12 to V13 for Line_50.0
  /// </summary>
  public class ConvertReport : IReportConverter
  {
    #region Fields
    /// <summary>
    /// The element being converted by the current ConvertExpressionInternal call.
    /// ReplaceExpressionDP and the DISP_MTH branch read it to change its numeric format. Each call
    /// with a non-null element replaces it, and it keeps the last such element after the call
    /// returns.
    /// </summary>
    private IExpression _oExpression;
    /// <summary>
    /// Report type copied from the "Type" query attribute at the start of FinalizeConversion. It
    /// holds the default 0 until then, so a ConvertExpressionInternal call made before
    /// FinalizeConversion takes the branches for types other than 12.
    /// </summary>
    private int _ReportType;
    /// <summary>
    /// Counts the replacements made in the current pass of ConvertExpressionInternal.
    /// ReplaceExpression, ReplaceExpressionDP and the PERIOD_BALANCE rewrite increment it, and the
    /// pass loop repeats while it is above zero.
    /// </summary>
    private int _iChangeCount;
    #endregion

    #region Properties
    /// <summary>
    /// Name to use for the DATAHOLDER DataSource name.
    /// </summary>
    public string DataSourceName
    {
      get
      {
        // A constant, so every report converted by this class gets the same data source name
        // whatever its content.
        return "SageLine50v13";
      }
    }
    #endregion

    #region Functions

    #region FinalizeConversion
    /// <summary>
    /// Performs any additional processing on
    /// the report after the base conversion has occurred.
    /// </summary>
    /// <param name="report">Report to perform additional processing on.</param>
    public void FinalizeConversion(IReport report)
    {
      // Set once any expanded and converted expression on any page contains PERIOD_FROM or
      // PERIOD_TO. It later decides whether a TRAN_PERIOD criterion has to be added.
      bool bPeriodFieldFound = false;

      // The Type attribute, when present, must be an integer; a missing one counts as 0. The value
      // is stored because ConvertExpressionInternal branches on 12.
      _ReportType = report.QueryAttributes.Contains("Type") ? Convert.ToInt32(report.QueryAttributes["Type"].Value) : 0;

      // Lookups are assigned to every criterion present now, before any expression is touched. A
      // criterion appended further down in this method is added after this loop and is not passed
      // through it.
      foreach (ReportModel.ICriterion oCriterion in report.Criteria)
      {
        // SetCriteriaLookup is static and only changes select criteria for which a lookup exists;
        // all other criteria pass through unchanged.
        ConvertReport.SetCriteriaLookup(oCriterion, report.Criteria);
      }

      IExpression expr;
      // Pages and sections arrive as general designer elements and are cast to IPage and ISection.
      // An element of another type would make the cast throw InvalidCastException.
      foreach (Sage.Designer.Model.IElement oPage in report.Pages)
      {
        IPage page = (IPage)oPage;

        foreach (Sage.Designer.Model.IElement oSection in page.Sections)
        {
          ISection iSection = (ISection)oSection;

          // Only elements that implement IExpression are expanded below; every other report
          // element in the section is passed over.
          foreach (IReportElement iReportEl in iSection.Elements)
          {
            if (iReportEl is IExpression)
            {
              // The same object is both the walked report element and the IExpression handed on.
              // This lets ExpandExpressionReferences and ConvertExpressionInternal rename it,
              // change its function or change its format in place, which alters properties but not
              // the collection being enumerated.
              expr = iReportEl as IExpression;
              //ExpandExpressionReferences here.
              foreach (ISection iReferenceSection in page.Sections)
              {
                // Each expression is expanded once per section of its own page, in section order,
                // against only that section's elements each time, and each round starts from the
                // previous round's result. With three sections the expression is expanded and
                // converted three times. A token rewritten in the first round is therefore already
                // gone when the next round runs.
                expr.Expression = ExpandExpressionReferences(expr.Expression, expr, iReferenceSection.Elements, report);
                // This is a plain substring test checked after every round.
                // CRITERIA.TRAN_PERIOD_FROM or CRITERIA.TRAN_PERIOD_TO produced by rules such as
                // CATEGORY.RAW_MTH set the flag, as would any other name containing those letters.
                if (expr.Expression.Contains("PERIOD_FROM") || expr.Expression.Contains("PERIOD_TO"))
                  bPeriodFieldFound = true;
              }
            }
          }

          //Set FilterExpression expand expression references.
          if (( !report.QueryAttributes.Contains("Type")) || (Convert.ToInt32(report.QueryAttributes["Type"].Value) != 12))
          {
            // These calls use the overload without an expression element, which hands null to
            // ConvertExpressionInternal. Filters and sorts therefore get reference inlining only,
            // with no legacy-name rewriting.
            iSection.FilterExpression = ExpandExpressionReferences(iSection.FilterExpression, iSection.Elements, report);
            // The report-wide filter and sorts sit inside the section loop. They are expanded
            // again against every section of every page, and each round builds on the text the
            // last one produced.
            report.FilterExpression = ExpandExpressionReferences(report.FilterExpression, iSection.Elements, report);
            report.Sorts = ExpandExpressionReferences(report.Sorts, iSection.Elements, report);
          }
        }
      }

      // The criterion is added only when a period field was seen and no existing criterion is
      // named exactly TRAN_PERIOD. The comparison below uses ==, so it is case-sensitive and
      // ordinal.
      if( bPeriodFieldFound)
      {
        bool bFound = false;
        // A plain scan with no early exit; finding the name once is enough to set bFound, and
        // duplicates change nothing.
        foreach(ReportModel.ICriterion oCriterion in report.Criteria)
        {
          if( oCriterion.Name == "TRAN_PERIOD" )
            bFound = true;
        }

        if( !bFound)
        {
          // The new criterion has default bounds of 1 and 12. It is created after the lookup loop
          // at the top of the method, so SetCriteriaLookup is not run for it.
          EngineModel.IntegerBetweenCriterion cTRAN_PERIOD = new EngineModel.IntegerBetweenCriterion();
          cTRAN_PERIOD.DefaultLowValue = 1;
          cTRAN_PERIOD.DefaultHighValue = 12;
          cTRAN_PERIOD.Name = "TRAN_PERIOD";
          // Appending it here means reports that already ask for TRAN_PERIOD keep their own
          // definition and defaults.
          report.Criteria.Add(cTRAN_PERIOD);
        }
      }

      // Modify report filter for particular report types
      AddReportTypeSpecificFilter(report);

      // For type 12: organise category groups into Groups/Footers
      if (report.QueryAttributes.Contains("Type") && Convert.ToInt32(report.QueryAttributes["Type"].Value) == 12)
      {
        // The header and footer are new, empty sections created before the detail section is
        // located. They are wrapped around that detail section in the loop below.
        IGroupHeaderSection iGroupHdr = new EngineModel.GroupHeaderSection();
        IGroupFooterSection iGroupFtr = new EngineModel.GroupFooterSection();
        ISection iSectionDet;

        // Locate the first detail section
        ISections iSections = report.Pages[0].Sections;

        iSectionDet = null;

        // Only the first page's sections are searched, and only the first section whose
        // SectionType is Detail is used.
        for (int i = 0; i < iSections.Count; i++)
        {
          if (iSections[i].SectionType == SectionType.Detail)
          {
            iSectionDet = iSections[i];

            // Worked example: with sections [page header, detail, summary] the detail sits at
            // index 1. Inserting the header at 1 moves the detail to 2, and inserting the footer
            // at i + 2 = 3 puts it right after the detail, giving [page header, group header,
            // detail, group footer, summary].
            iSections.Insert(i, iGroupHdr);
            iSections.Insert(i + 2, iGroupFtr);
            // The break matters because the two inserts shift the indexes that this loop would
            // otherwise keep walking.
            break;
          }
        }

        // The header groups rows on CATEGORY.NAME. Both the header and the detail section are then
        // hidden, while the detail's elements are added to the footer further down.
        iGroupHdr.GroupExpression = "CATEGORY.NAME";
        iGroupHdr.Visible = false;
        iSectionDet.Visible = false;

        // The detail elements are first copied into a separate list. The loop that adds them to
        // the footer then enumerates this fixed snapshot instead of the detail section's live
        // collection.
        List<IReportElement> aReportElements = new List<IReportElement>();

        foreach (IReportElement iReportEl in iSectionDet.Elements)
          aReportElements.Add(iReportEl);

        foreach (IReportElement iReportEl in aReportElements)
          iGroupFtr.Elements.Add(iReportEl);

        // The footer takes the detail section's Dimension so that the elements added to it keep
        // the same layout area they had.
        iGroupFtr.Dimension = iSectionDet.Dimension;

        // Variables whose name starts with CATEGORY. become sums that reset at the new footer.
        // Unnamed variables and those with other names keep their function. For example, a
        // Variable named CATEGORY.DISP_MTH with Function None ends with Function Sum and
        // ResetSection set to the group footer.
        foreach(IReportElement iReportEl in aReportElements)
        {
          EngineModel.Variable variableEl = iReportEl as EngineModel.Variable;
          if( variableEl != null )
          {
            if( !String.IsNullOrEmpty(variableEl.Name))
            {
              if( variableEl.Name.StartsWith("CATEGORY."))
              {
                variableEl.Function = EngineModel.VariableFunction.Sum;
                variableEl.ResetSection = iGroupFtr;
              }
            }
          }
        }


        ISection iSectionSummary;

        // The summary section is taken to be whichever section directly follows the new footer. In
        // the example layout above that is the original summary, now at index 4.
        iSectionSummary = iSections[iSections.IndexOf(iGroupFtr) + 1];

        foreach (IReportElement iReportEl in iSectionSummary.Elements)
        {
          EngineModel.Variable variableEl = iReportEl as EngineModel.Variable;
          // Only variables in that section whose function is already Sum are changed. Their
          // EvaluateSection becomes the new group footer, the section that now holds the former
          // detail elements.
          if(variableEl != null && variableEl.Function == EngineModel.VariableFunction.Sum)
          {
            variableEl.EvaluateSection = iGroupFtr;
          }
        }

        // Move details filter expression to group
        iGroupFtr.FilterExpression = iSectionDet.FilterExpression;
        // The detail's filter moves to the footer and is cleared on the detail, so the condition
        // is held by the footer section only.
        iSectionDet.FilterExpression = null;
      }
    }
    #endregion

    #region SetCriteriaLookup

    /// <summary>
    /// Set the options of a select criterion. This is not always required. Different
    /// conversions my adjust this. For example Any Db source can set these - but special
    /// DB's may need to extend this. This may also be via a dialog box.
    /// </summary>
    public static void SetCriteriaLookup(ICriterion oCriterion, ICriteria oCriteria)
    {
      // The numeric criterion type picked here is the key used to fetch the lookup below.
      int iCriterionType = Criterion.GetCriterionType(oCriterion);

      ISelectCriterion oSelect = oCriterion as ISelectCriterion;
      // Criteria that are not select criteria fall through untouched; only a select criterion has
      // a query and display and value properties to fill.
      if (oSelect != null)
      {
        //get the key for this criterion
        CriterionLookup oLookup = AccRep.GetCriterionLookup(iCriterionType);

        // When no lookup comes back, the select criterion keeps whatever query and properties it
        // already had.
        if (oLookup != null)
        {
          // The query, the column shown to the user and the key column stored as the value are
          // always set together, from the same lookup.
          oSelect.Query = oLookup.GetQuery();
          oSelect.DisplayProperty = oLookup.ColumnToShowUser;
          oSelect.ValueProperty = oLookup.PrimaryKeyColumn;
        }
      }
    }
    #endregion

    #region Expression Related Conversion

    /// <summary>
    /// Convert an expression from the old syntax to the new. This
    /// uses ConvertExpressionInternal as the expression needs some 
    /// further processing.
    /// </summary>
    /// <param name="expression">The original syntax.</param>
    /// <param name="env">The IExpressionEnvironment this expression applies to</param>
    /// <returns>The updated syntax.</returns>
    public string ConvertExpression(string expression, IExpressionEnvironment env)
    {
      // No expression element is passed, and ConvertExpressionInternal returns its input unchanged
      // when the element is null. Through this entry point the text therefore comes back exactly
      // as given.
      return ConvertExpressionInternal(expression, null, env);
    }

    #region ConvertExpressionInternal
    /// <summary>
    /// Convert an expression from the old syntax to the new.
    /// </summary>
    /// <param name="expression">The original expression syntax.</param>
    /// <param name="oExpression">The original IExpression element.</param>
    /// <param name="env"></param>
    /// <returns>The updated expression syntax.</returns>
    public string ConvertExpressionInternal(string expression, IExpression oExpression,  IExpressionEnvironment env)
    {
      // Condition fragment spliced into several category rules. The spaces around it keep it apart
      // from the text it is joined to.
      string strAssetLiability = " (CATEGORY.FLAG_ASSET_LIABILITY = 1) ";

      // The same early return serves filters and sorts expanded through the
      // ExpandExpressionReferences overload that has no element.
      if (oExpression == null)
        return expression; // could not convert

      // Kept in a field because ReplaceExpressionDP takes no element argument but must set the
      // decimal places of the element being converted.
      _oExpression = oExpression;

      // Each pass applies every rule once, in the order written. A rule whose output holds another
      // rule's token is resolved on a later pass, and the loop ends after the first pass that
      // counts no change. Rules whose output contains their own token, such as
      // CRITERIA.TRAN_PERIOD_FROM, fire only when the whole expression equals the token, so their
      // output cannot match them again.
      do
      {
        // Reset at the start of each pass, so only replacements made during this pass decide
        // whether another pass runs.
        _iChangeCount = 0;

        /*
        **   AUDIT_JOURNAL.SOFA_AMOUNT -  AUDIT_JOURNAL.SOFA_CREDIT - AUDIT_JOURNAL.SOFA_DEBIT
        **
        **    (SOFA_CATEGORY.SOFA_ID < 11)
        **    ?
        **    Reversed(AUDIT_JOURNAL.AMOUNT)
        **    :
        **    AUDIT_JOURNAL.AMOUNT        
        **
        **    (SOFA_CATEGORY.SOFA_ID < 11)
        **    ?
        **    Credit(Reversed(AUDIT_JOURNAL.AMOUNT))
        **    :
        **    Credit(AUDIT_JOURNAL.AMOUNT)
        **    
        **    (SOFA_CATEGORY.SOFA_ID < 11)
        **    ?
        **    Debit(Reversed(AUDIT_JOURNAL.AMOUNT))
        **    :
        **    Debit(AUDIT_JOURNAL.AMOUNT)
        */
        ReplaceExpressionDP(2, ref expression, "AUDIT_JOURNAL.SOFA_AMOUNT", "((SOFA_CATEGORY.SOFA_ID < 11) ? Reversed(AUDIT_JOURNAL.AMOUNT) : AUDIT_JOURNAL.AMOUNT)");
        // Like the SOFA_AMOUNT rule above, this rule and the next use the DP variant. A hit
        // therefore also sets the element's MaxDecimalPlaces to 2.
        ReplaceExpressionDP(2, ref expression, "AUDIT_JOURNAL.SOFA_CREDIT", "((SOFA_CATEGORY.SOFA_ID < 11) ? Credit(Reversed(AUDIT_JOURNAL.AMOUNT)) : Credit(AUDIT_JOURNAL.AMOUNT))");
        ReplaceExpressionDP(2, ref expression, "AUDIT_JOURNAL.SOFA_DEBIT", "((SOFA_CATEGORY.SOFA_ID < 11) ? Debit(Reversed(AUDIT_JOURNAL.AMOUNT)) : Debit(AUDIT_JOURNAL.AMOUNT))");

        /*
        **   AUDIT_VAT
        **   
        **   auditvat.box_1  =  ( ( auditvat.vat_box == 1) ? auditvat.amount : 0 )
        **   auditvat.box_2  =  ( ( auditvat.vat_box == 2) ? auditvat.amount : 0 )
        **   auditvat.box_3  =  ( auditvat.box_1 + auditvat.box_2 )
        **   auditvat.box_4  =  ( ( auditvat.vat_box == 4) ? auditvat.amount : 0 )
        **   auditvat.box_5  =  ( auditvat.box_3 - auditvat.box_4 )
        **   auditvat.box_6  =  ( ( auditvat.vat_box == 6) ? auditvat.amount : 0 )
        **   auditvat.box_7  =  ( ( auditvat.vat_box == 7) ? auditvat.amount : 0 )
        **   auditvat.box_8  =  ( ( auditvat.vat_box == 8) ? auditvat.amount : 0 )
        **   auditvat.box_9  =  ( ( auditvat.vat_box == 9) ? auditvat.amount : 0 )
        **   
        */
        ReplaceExpression(ref expression,  "AUDIT_VAT.BOX_1", "(( AUDIT_VAT.VAT_BOX == 1) ? AUDIT_VAT.AMOUNT : 0.0)");
        // The VAT box rules use ReplaceExpression, not the DP variant, so expanding a box never
        // changes the element's decimal places.
        ReplaceExpression(ref expression,  "AUDIT_VAT.BOX_2", "(( AUDIT_VAT.VAT_BOX == 2) ? AUDIT_VAT.AMOUNT : 0.0)");
        // BOX_3 and BOX_5 expand into other box tokens that later passes resolve. For
        // "AUDIT_VAT.BOX_5": pass 1 gives (AUDIT_VAT.BOX_3 - AUDIT_VAT.BOX_4). Pass 2 turns BOX_3
        // into the sum of BOX_1 and BOX_2 and BOX_4 into its conditional. Pass 3 expands BOX_1 and
        // BOX_2, which were checked before BOX_3 in pass 2. Pass 4 changes nothing and the loop
        // stops.
        ReplaceExpression(ref expression,  "AUDIT_VAT.BOX_3", "(AUDIT_VAT.BOX_1 + AUDIT_VAT.BOX_2)");
        ReplaceExpression(ref expression,  "AUDIT_VAT.BOX_4", "(( AUDIT_VAT.VAT_BOX == 4) ? AUDIT_VAT.AMOUNT : 0.0)");
        ReplaceExpression(ref expression,  "AUDIT_VAT.BOX_5", "(AUDIT_VAT.BOX_3 - AUDIT_VAT.BOX_4)");
        ReplaceExpression(ref expression,  "AUDIT_VAT.BOX_6", "(( AUDIT_VAT.VAT_BOX == 6) ? AUDIT_VAT.AMOUNT : 0.0)");
        ReplaceExpression(ref expression,  "AUDIT_VAT.BOX_7", "(( AUDIT_VAT.VAT_BOX == 7) ? AUDIT_VAT.AMOUNT : 0.0)");
        ReplaceExpression(ref expression,  "AUDIT_VAT.BOX_8", "(( AUDIT_VAT.VAT_BOX == 8) ? AUDIT_VAT.AMOUNT : 0.0)");
        ReplaceExpression(ref expression,  "AUDIT_VAT.BOX_9", "(( AUDIT_VAT.VAT_BOX == 9) ? AUDIT_VAT.AMOUNT : 0.0)");

        //  Nominal Ledger calculations
        ReplaceExpressionDP(2, ref expression, "CATEGORY.RAW_MTH", "Sum( Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", CRITERIA.TRAN_PERIOD_FROM, CRITERIA.TRAN_PERIOD_TO))");
        // The CATEGORY rules from here on run on every pass, wherever ContainsToken finds their
        // token, and each hit caps the element at 2 decimal places.
        ReplaceExpressionDP(2, ref expression, "CATEGORY.RAW_BF", "Sum(NOMINAL_LEDGER.BALANCE_BF) ");
        ReplaceExpressionDP(2, ref expression, "CATEGORY.RAW_YTD", "Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", 1, CRITERIA.TRAN_PERIOD_TO)");
        // RAW_BF is checked first, but it does not fire inside RAW_BF_YTD: ContainsToken requires
        // the token to be followed by a space, bracket or operator character, and '_' is none of
        // these.
        ReplaceExpressionDP(2, ref expression, "CATEGORY.RAW_BF_YTD", " NOMINAL_LEDGER.BALANCE_BF +  Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", 1, CRITERIA.TRAN_PERIOD_TO)");
        ReplaceExpressionDP(2, ref expression, "CATEGORY.ACTUAL_MTH", " ((CATEGORY.FLAG_ASSET_LIABILITY = 0) ?   Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", CRITERIA.TRAN_PERIOD_FROM, CRITERIA.TRAN_PERIOD_TO) :   ((CATEGORY.CATEGORY in (1, 7, 8, 9)) ?      Credit(Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", CRITERIA.TRAN_PERIOD_FROM, CRITERIA.TRAN_PERIOD_TO)) :     Debit(Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", CRITERIA.TRAN_PERIOD_FROM, CRITERIA.TRAN_PERIOD_TO)))) ");
        // ACTUAL_BF becomes SUM(CATEGORY.ACTUAL_MTH). The ACTUAL_MTH rule already ran in this
        // pass, so the token followed by ')' is expanded on the next pass.
        ReplaceExpressionDP(2, ref expression, "CATEGORY.ACTUAL_BF", "SUM(CATEGORY.ACTUAL_MTH)");
        ReplaceExpressionDP(2, ref expression, "CATEGORY.ACTUAL_YTD", " ((CATEGORY.FLAG_ASSET_LIABILITY = 0) ?   Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", 1, CRITERIA.TRAN_PERIOD_TO) :   ((CATEGORY.CATEGORY in (1, 7, 8, 9)) ?      Credit(Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", 1, CRITERIA.TRAN_PERIOD_TO)) :     Debit(Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", 1, CRITERIA.TRAN_PERIOD_TO)))) ");
        // Likewise the ACTUAL_YTD reference in this output, followed by ')', is expanded on the
        // next pass, since the ACTUAL_YTD rule ran just above.
        ReplaceExpressionDP(2, ref expression, "CATEGORY.ACTUAL_BF_YTD", "(CATEGORY.FLAG_ASSET_LIABILITY = 0) ?      (NOMINAL_LEDGER.BALANCE_BF + CATEGORY.ACTUAL_YTD) :Debit(NOMINAL_LEDGER.BALANCE_BF + CATEGORY.ACTUAL_YTD)");

        // This branch fires only when the whole expression is exactly CATEGORY.DISP_MTH on a
        // Variable with no aggregate function. The same token inside a larger formula, such as the
        // one the BUDGET_VAR_DISP_MTH rule produces, is left as a name.
        if(expression == "CATEGORY.DISP_MTH" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.None )
        {
          // Type 12 builds the value from AUDIT_JOURNAL rows, giving 0.0 for rows outside the
          // criteria's date or transaction-number range, and passes 0.0 as the last Add argument.
          // Other types aggregate NOMINAL_LEDGER.BALANCE_MTH from TRAN_PERIOD_FROM to
          // TRAN_PERIOD_TO and pass NOMINAL_LEDGER.BALANCE_BF instead.
          if (_ReportType == 12)
          {
            string strCategories = " (CATEGORY.CATEGORY in (2, 3, 4, 7, 8, 9)) ";
            string strOutsideDateRange = "(AUDIT_JOURNAL.DATE = null or AUDIT_JOURNAL.DATE < CRITERIA.TRAN_DATE_FROM or AUDIT_JOURNAL.DATE > CRITERIA.TRAN_DATE_TO or AUDIT_JOURNAL.TRAN_NUMBER < CRITERIA.TRAN_NUMBER_FROM or AUDIT_JOURNAL.TRAN_NUMBER > CRITERIA.TRAN_NUMBER_TO)";
            // The category set and the FLAG_ASSET_LIABILITY fragment choose between Debit and
            // Reversed forms of the journal amount. The false first argument marks this as the
            // period rather than the year-to-date call.
            ReplaceExpressionDP(2, ref expression, "CATEGORY.DISP_MTH", "Sage.Expressions.Line50.CategoryHelper.Add(false, CATEGORY.CATEGORY, "+strOutsideDateRange+" ? 0.0 : "+strAssetLiability+" ? ( "+strCategories+" ? Debit(Reversed(AUDIT_JOURNAL.AMOUNT)) : Debit(AUDIT_JOURNAL.AMOUNT)) : ("+strCategories+" ? Reversed (AUDIT_JOURNAL.AMOUNT) : (AUDIT_JOURNAL.AMOUNT)), 0.0) ");
          }
          else
          {
            string strCategories = " (CATEGORY.CATEGORY in (1, 7, 8, 9)) ";
            string strPeriodAggregate = " Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", CRITERIA.TRAN_PERIOD_FROM, CRITERIA.TRAN_PERIOD_TO) ";
            // The period aggregate string is spliced in four times: Reversed when the category is
            // in the listed set, plain otherwise, and wrapped in Debit when the
            // FLAG_ASSET_LIABILITY condition holds.
            ReplaceExpressionDP(2, ref expression, "CATEGORY.DISP_MTH", "Sage.Expressions.Line50.CategoryHelper.Add(false, CATEGORY.CATEGORY, ("+strCategories+" ?  ( "+strAssetLiability+" ?   Debit (Reversed( "+strPeriodAggregate +")) :          Reversed( "+strPeriodAggregate + ")) :  ( "+strAssetLiability+" ?   Debit ( "+strPeriodAggregate+") : "+strPeriodAggregate+")), NOMINAL_LEDGER.BALANCE_BF) ");
          }
          ((IElement)oExpression).Name = "CATEGORY.DISP_MTH";
          // Line50 criteria expect 2 decimal places
          Sage.Reporting.Engine.Model.ValueNumericFormatProvider numProv = (((IFormattedElement)_oExpression).DataStyle.NumericFormatProvider as Sage.Reporting.Engine.Model.ValueNumericFormatProvider);
          // The cap applies only when the element's provider is a ValueNumericFormatProvider; any
          // other provider is left as it is.
          if (numProv != null)
              numProv.MaxDecimalPlaces = 2;
        }
        else if (expression == "CATEGORY.DISP_MTH" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.Sum && _ReportType == 11)
        {

          // For type 11, a summed DISP_MTH becomes a CategoryValue call and its Sum is switched
          // off. Because the expression no longer equals the token, the branch above does not fire
          // for it on later passes.
          ReplaceExpressionDP(2, ref expression, "CATEGORY.DISP_MTH", "Sage.Expressions.Line50.CategoryHelper.CategoryValue(CATEGORY.CATEGORY)");
          ((EngineModel.Variable)oExpression).Function = EngineModel.VariableFunction.None;
        }

        /*
        **     CATEGORY.DISP_RATIO_MTH = Sage.Expressions.Line50.CategoryHelper.AddRatio(false, CATEGORY.CATEGORY, (100.0 * ((CATEGORY.CATEGORY in (1, 7, 8, 9)) ?  Reversed(Sage.Expressions.Line50.Period.PeriodAggregate("NOMINAL_LEDGER.BALANCE_MTH", CRITERIA.TRAN_PERIOD_FROM, CRITERIA.TRAN_PERIOD_TO)) :           Sage.Expressions.Line50.Period.PeriodAggregate("NOMINAL_LEDGER.BALANCE_MTH", CRITERIA.TRAN_PERIOD_FROM, CRITERIA.TRAN_PERIOD_TO)) /           Reversed(CATEGORY.PERIOD_SALES_VALUE)))
        **     CATEGORY.DISP_RATIO_YTD = Sage.Expressions.Line50.CategoryHelper.AddRatio(true, CATEGORY.CATEGORY,  (100.0 * ((CATEGORY.CATEGORY in (1, 7, 8, 9)) ?   Reversed(Sage.Expressions.Line50.Period.PeriodAggregate("NOMINAL_LEDGER.BALANCE_MTH", 1, CRITERIA.TRAN_PERIOD_TO)) :            Sage.Expressions.Line50.Period.PeriodAggregate("NOMINAL_LEDGER.BALANCE_MTH", 1, CRITERIA.TRAN_PERIOD_TO)) /            Reversed(CATEGORY.YTD_SALES_VALUE)))
        */
        if( expression == "CATEGORY.DISP_RATIO_MTH" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.None )
        {
          // The element is renamed to the token it replaced. ExpandExpressionReferences matches
          // references by element name, so other formulas naming CATEGORY.DISP_RATIO_MTH get this
          // element's new formula inlined.
          ReplaceExpressionDP(2, ref expression, "CATEGORY.DISP_RATIO_MTH", "Sage.Expressions.Line50.CategoryHelper.AddRatio(false, CATEGORY.CATEGORY, (100.0 * ((CATEGORY.CATEGORY in (1, 7, 8, 9)) ?   Reversed(Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", CRITERIA.TRAN_PERIOD_FROM, CRITERIA.TRAN_PERIOD_TO)) :           Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", CRITERIA.TRAN_PERIOD_FROM, CRITERIA.TRAN_PERIOD_TO)) /           Reversed(CATEGORY.PERIOD_SALES_VALUE)))");
          ((IElement)oExpression).Name = "CATEGORY.DISP_RATIO_MTH";
        }
        if (expression == "CATEGORY.DISP_RATIO_YTD" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.None)
        {
          // The year-to-date ratio differs from the period one in three places: periods 1 to
          // TRAN_PERIOD_TO, YTD_SALES_VALUE as the divisor, and true as AddRatio's first argument.
          ReplaceExpressionDP(2, ref expression, "CATEGORY.DISP_RATIO_YTD", "Sage.Expressions.Line50.CategoryHelper.AddRatio(true, CATEGORY.CATEGORY,  (100.0 * ((CATEGORY.CATEGORY in (1, 7, 8, 9)) ?   Reversed(Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", 1, CRITERIA.TRAN_PERIOD_TO)) :            Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", 1, CRITERIA.TRAN_PERIOD_TO)) /            Reversed(CATEGORY.YTD_SALES_VALUE)))");
          ((IElement)oExpression).Name = "CATEGORY.DISP_RATIO_YTD";
        }

        // Same exact-match guard as DISP_MTH. Only a Variable with Function None whose whole
        // expression is the token is rewritten and renamed.
        if (expression == "CATEGORY.DISP_YTD" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.None )
        {
          // For type 12 each journal amount has CATEGORY.BALANCE_BF subtracted. Rows dated before
          // DateFromPeriod(1) or after TRAN_DATE_TO, or numbered below START_TRAN_NUMBER, count as
          // 0.0.
          if (_ReportType == 12)
          {
            string strCategories = " (CATEGORY.CATEGORY in (1, 5, 6, 7, 8)) ";
            string strOutsideYearToDate = "(AUDIT_JOURNAL.DATE = null or AUDIT_JOURNAL.DATE < DateFromPeriod(1) or AUDIT_JOURNAL.DATE > CRITERIA.TRAN_DATE_TO or AUDIT_JOURNAL.TRAN_NUMBER < CRITERIA.START_TRAN_NUMBER)";
            ReplaceExpressionDP(2, ref expression, "CATEGORY.DISP_YTD", "(Sage.Expressions.Line50.CategoryHelper.Add(true, CATEGORY.CATEGORY, " + strOutsideYearToDate + " ? 0.0 : " + strCategories +" ? Reversed (AUDIT_JOURNAL.AMOUNT - CATEGORY.BALANCE_BF) : (AUDIT_JOURNAL.AMOUNT - CATEGORY.BALANCE_BF), 0.0))");
          }
          else
          {
            string strCategories = " (CATEGORY.CATEGORY in (1, 7, 8, 9)) ";
            // Same shape as the non-12 DISP_MTH formula, with periods 1 to TRAN_PERIOD_TO in place
            // of FROM to TO and true as the first Add argument.
            string strPeriodAggregate = " Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", 1, CRITERIA.TRAN_PERIOD_TO) ";
            ReplaceExpressionDP(2, ref expression, "CATEGORY.DISP_YTD", "Sage.Expressions.Line50.CategoryHelper.Add(true, CATEGORY.CATEGORY, (" + strCategories + " ?  ( " + strAssetLiability + " ?   Debit (Reversed( " + strPeriodAggregate + ")) :          Reversed( " + strPeriodAggregate + ")) :  ( " + strAssetLiability + " ?   Debit ( " + strPeriodAggregate + ") : " + strPeriodAggregate + ")), NOMINAL_LEDGER.BALANCE_BF) ");
          }
          ((IElement)oExpression).Name = "CATEGORY.DISP_YTD";
        }

        if (expression == "CATEGORY.DISP_BF_YTD" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.None )
        {
          // Both branches end with the element named CATEGORY.DISP_BF_YTD. The else branch assigns
          // the expression before replacing it, and at that point the expression equals the token.
          if (_ReportType == 12)
          {
            string strCategories = " (CATEGORY.CATEGORY in (2, 3, 4, 7, 8, 9)) ";
            // The type 12 form adds journal amounts with CATEGORY.BALANCE_BF as the final Add
            // argument, using Debit forms when the FLAG_ASSET_LIABILITY condition holds.
            ReplaceExpressionDP(2, ref expression, "CATEGORY.DISP_BF_YTD", "(Sage.Expressions.Line50.CategoryHelper.Add(true, CATEGORY.CATEGORY, "+strAssetLiability+" ? ( "+strCategories+" ? Debit(Reversed(AUDIT_JOURNAL.AMOUNT)) : Debit(AUDIT_JOURNAL.AMOUNT)) : ("+strCategories+" ? Reversed (AUDIT_JOURNAL.AMOUNT) :  (AUDIT_JOURNAL.AMOUNT)), CATEGORY.BALANCE_BF))");
            ((IElement)oExpression).Name = "CATEGORY.DISP_BF_YTD";
          }
          else
          {
            string strCategories = " (CATEGORY.CATEGORY in (1, 7, 8, 9)) ";
            ((IElement)oExpression).Name = expression;
            // The non-12 form sums BALANCE_BF with the year-to-date aggregate. It uses Credit or
            // Debit when the FLAG_ASSET_LIABILITY condition holds, and Reversed or plain
            // otherwise, choosing by category set.
            ReplaceExpressionDP(2, ref expression, "CATEGORY.DISP_BF_YTD", "Sage.Expressions.Line50.CategoryHelper.Add(true, CATEGORY.CATEGORY, " + strAssetLiability + " ? ("  + strCategories + " ?    Credit(NOMINAL_LEDGER.BALANCE_BF + Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", 1, CRITERIA.TRAN_PERIOD_TO))  :    Debit (NOMINAL_LEDGER.BALANCE_BF + Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", 1, CRITERIA.TRAN_PERIOD_TO))) : ("+strCategories+" ?   Reversed ( NOMINAL_LEDGER.BALANCE_BF + Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", 1, CRITERIA.TRAN_PERIOD_TO) ) :            ( NOMINAL_LEDGER.BALANCE_BF + Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", 1, CRITERIA.TRAN_PERIOD_TO) )), NOMINAL_LEDGER.BALANCE_BF)");
          }
        }


        // The PL, BS and BUDGET calculation tokens share one pattern. When the whole expression is
        // the token and the element is a summed Variable, the Sum is turned off. The unguarded
        // replacement that follows then rewrites the token wherever ContainsToken finds it.
        if (expression == "CATEGORY.PL_RATIO_MTH")
        {
          EngineModel.Variable oVariable = oExpression as EngineModel.Variable;
          if (oVariable != null && oVariable.Function == EngineModel.VariableFunction.Sum)
            oVariable.Function = EngineModel.VariableFunction.None;
        }
        // This replacement has no exact-match guard, so the token is also rewritten when it
        // appears inside a larger formula.
        ReplaceExpressionDP(2, ref expression, "CATEGORY.PL_RATIO_MTH", " Sage.Expressions.Line50.CategoryHelper.PL_RATIO_MTH(CATEGORY.CATEGORY) ");

        if (expression == "CATEGORY.PL_CALC_MTH")
        {
          EngineModel.Variable oVariable = oExpression as EngineModel.Variable;
          if (oVariable != null && oVariable.Function == EngineModel.VariableFunction.Sum)
            oVariable.Function = EngineModel.VariableFunction.None;
        }
        // The Function check must come before the replacement. After it, the expression no longer
        // equals the token and the check could never match.
        ReplaceExpressionDP(2, ref expression, "CATEGORY.PL_CALC_MTH", " Sage.Expressions.Line50.CategoryHelper.PL_CALC_MTH(CATEGORY.CATEGORY) ");

        if (expression == "CATEGORY.PL_CALC_YTD")
        {
          EngineModel.Variable oVariable = oExpression as EngineModel.Variable;
          if (oVariable != null && oVariable.Function == EngineModel.VariableFunction.Sum)
            oVariable.Function = EngineModel.VariableFunction.None;
        }
        // A summed Variable whose whole formula is PL_CALC_YTD loses its Sum before the token
        // becomes a helper call.
        ReplaceExpressionDP(2, ref expression, "CATEGORY.PL_CALC_YTD", " Sage.Expressions.Line50.CategoryHelper.PL_CALC_YTD(CATEGORY.CATEGORY) ");

        if (expression == "CATEGORY.PL_RATIO_YTD")
        {
          EngineModel.Variable oVariable = oExpression as EngineModel.Variable;
          if (oVariable != null && oVariable.Function == EngineModel.VariableFunction.Sum)
            oVariable.Function = EngineModel.VariableFunction.None;
        }
        ReplaceExpressionDP(2, ref expression, "CATEGORY.PL_RATIO_YTD", " Sage.Expressions.Line50.CategoryHelper.PL_RATIO_YTD(CATEGORY.CATEGORY) ");

        if (expression == "CATEGORY.BS_CALC_MTH")
        {
          EngineModel.Variable oVariable = oExpression as EngineModel.Variable;
          if (oVariable != null && oVariable.Function == EngineModel.VariableFunction.Sum)
            oVariable.Function = EngineModel.VariableFunction.None;
        }
        // Same check-then-replace order for the balance sheet calculation tokens.
        ReplaceExpressionDP(2, ref expression, "CATEGORY.BS_CALC_MTH", "Sage.Expressions.Line50.CategoryHelper.BS_CALC_MTH(CATEGORY.CATEGORY)");

        if (expression == "CATEGORY.BS_CALC_BF_YTD")
        {
          EngineModel.Variable oVariable = oExpression as EngineModel.Variable;
          if (oVariable != null && oVariable.Function == EngineModel.VariableFunction.Sum)
            oVariable.Function = EngineModel.VariableFunction.None;
        }
        ReplaceExpressionDP(2, ref expression, "CATEGORY.BS_CALC_BF_YTD", "Sage.Expressions.Line50.CategoryHelper.BS_CALC_BF_YTD(CATEGORY.CATEGORY)");

        if (expression == "CATEGORY.BUDGET_CALC_MTH")
        {
          EngineModel.Variable oVariable = oExpression as EngineModel.Variable;
          if (oVariable != null && oVariable.Function == EngineModel.VariableFunction.Sum)
            oVariable.Function = EngineModel.VariableFunction.None;
        }
        // Budget calculations follow the same order: the Sum is switched off first, then the token
        // is replaced wherever it occurs.
        ReplaceExpressionDP(2, ref expression, "CATEGORY.BUDGET_CALC_MTH", "Sage.Expressions.Line50.CategoryHelper.BUDGET_CALC_MTH(CATEGORY.CATEGORY)");

        if (expression == "CATEGORY.BUDGET_CALC_YTD")
        {
          EngineModel.Variable oVariable = oExpression as EngineModel.Variable;
          if (oVariable != null && oVariable.Function == EngineModel.VariableFunction.Sum)
            oVariable.Function = EngineModel.VariableFunction.None;
        }
        ReplaceExpressionDP(2, ref expression, "CATEGORY.BUDGET_CALC_YTD", "Sage.Expressions.Line50.CategoryHelper.BUDGET_CALC_YTD(CATEGORY.CATEGORY)");

        // Budget display values aggregate NOMINAL_LEDGER.BUDGET_MTH. Like the other display
        // branches, they fire only on an exact match with Function None and rename the element to
        // the token.
        if (expression == "CATEGORY.BUDGET_DISP_MTH" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.None )
        {
          ReplaceExpressionDP(2, ref expression, "CATEGORY.BUDGET_DISP_MTH", "Sage.Expressions.Line50.CategoryHelper.AddBudget(false, CATEGORY.CATEGORY, ( Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BUDGET_MTH\", CRITERIA.TRAN_PERIOD_FROM, CRITERIA.TRAN_PERIOD_TO)))" );
          ((IElement)oExpression).Name = "CATEGORY.BUDGET_DISP_MTH";
        }

        // The year-to-date budget uses periods 1 to TRAN_PERIOD_TO and passes true to AddBudget.
        if (expression == "CATEGORY.BUDGET_DISP_YTD" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.None)
        {
          ReplaceExpressionDP(2, ref expression, "CATEGORY.BUDGET_DISP_YTD", "Sage.Expressions.Line50.CategoryHelper.AddBudget(true, CATEGORY.CATEGORY, ( Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BUDGET_MTH\", 1, CRITERIA.TRAN_PERIOD_TO)))" );
          ((IElement)oExpression).Name = "CATEGORY.BUDGET_DISP_YTD";
        }

        if (expression == "CATEGORY.BUDGET_VAR_CALC_MTH")
        {
          EngineModel.Variable oVariable = oExpression as EngineModel.Variable;
          if (oVariable != null && oVariable.Function == EngineModel.VariableFunction.Sum)
            oVariable.Function = EngineModel.VariableFunction.None;
        }
        // The variance becomes a difference of two tokens whose rules ran earlier in this pass. On
        // the next pass both are followed by a space or ')' and turn into helper calls; their Sum
        // guards do not fire, because the expression is no longer a bare token.
        ReplaceExpressionDP(2, ref expression, "CATEGORY.BUDGET_VAR_CALC_MTH", "(CATEGORY.PL_CALC_MTH - CATEGORY.BUDGET_CALC_MTH)");


        if (expression == "CATEGORY.BUDGET_VAR_CALC_YTD")
        {
          EngineModel.Variable oVariable = oExpression as EngineModel.Variable;
          if (oVariable != null && oVariable.Function == EngineModel.VariableFunction.Sum)
            oVariable.Function = EngineModel.VariableFunction.None;
        }
        ReplaceExpressionDP(2, ref expression, "CATEGORY.BUDGET_VAR_CALC_YTD", "(CATEGORY.PL_CALC_YTD - CATEGORY.BUDGET_CALC_YTD)");

        // DISP_MTH and BUDGET_DISP_MTH are rewritten only by exact-match branches. Inside this
        // difference they stay as token names in the returned text.
        ReplaceExpressionDP(2, ref expression, "CATEGORY.BUDGET_VAR_DISP_MTH", "(CATEGORY.DISP_MTH - CATEGORY.BUDGET_DISP_MTH)");

        ReplaceExpressionDP(2, ref expression, "CATEGORY.BUDGET_VAR_DISP_YTD", "(CATEGORY.DISP_YTD - CATEGORY.BUDGET_DISP_YTD)");

        // With no aggregate, the prior-year value is the PRIOR_YR_MTH aggregate for categories 1
        // to 4 and 0.0 otherwise. With Sum, the token becomes a PRIOR_YEAR_DISP_MTH helper call
        // and the Sum is switched off.
        if (expression == "CATEGORY.PRIOR_YEAR_CALC_MTH" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.None )
        {
          ReplaceExpressionDP(2, ref expression, "CATEGORY.PRIOR_YEAR_CALC_MTH", "((CATEGORY.CATEGORY IN (1, 2, 3, 4)) ? Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.PRIOR_YR_MTH\", CRITERIA.TRAN_PERIOD_FROM, CRITERIA.TRAN_PERIOD_TO) : 0.0 )");
          ((IElement)oExpression).Name = "CATEGORY.PRIOR_YEAR_CALC_MTH";
        }
        else if (expression == "CATEGORY.PRIOR_YEAR_CALC_MTH" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.Sum )
        {
          ReplaceExpressionDP(2, ref expression, "CATEGORY.PRIOR_YEAR_CALC_MTH", "Sage.Expressions.Line50.CategoryHelper.PRIOR_YEAR_DISP_MTH(CATEGORY.CATEGORY)");
          ((EngineModel.Variable)oExpression).Function = EngineModel.VariableFunction.None;
        }

        // Same two cases for the year-to-date form, aggregating periods 1 to TRAN_PERIOD_TO.
        if (expression == "CATEGORY.PRIOR_YEAR_CALC_YTD" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.None)
        {
          ReplaceExpressionDP(2, ref expression, "CATEGORY.PRIOR_YEAR_CALC_YTD", "((CATEGORY.CATEGORY IN (1, 2, 3, 4)) ? Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.PRIOR_YR_MTH\", 1, CRITERIA.TRAN_PERIOD_TO) : 0.0)");
          ((EngineModel.Variable)oExpression).Function = EngineModel.VariableFunction.None;
          ((IElement)oExpression).Name = "CATEGORY.PRIOR_YEAR_CALC_YTD";
        }
        else if (expression == "CATEGORY.PRIOR_YEAR_CALC_YTD" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.Sum)
        {
          ReplaceExpressionDP(2, ref expression, "CATEGORY.PRIOR_YEAR_CALC_YTD", "Sage.Expressions.Line50.CategoryHelper.PRIOR_YEAR_DISP_YTD(CATEGORY.CATEGORY)");
          ((EngineModel.Variable)oExpression).Function = EngineModel.VariableFunction.None;
        }

        // Prior-year display totals aggregate PRIOR_YR_MTH over the criteria period range, wrap
        // the value in Debit when the FLAG_ASSET_LIABILITY condition holds, and rename the element
        // so references to the token resolve to it.
        if (expression == "CATEGORY.PRIOR_YEAR_DISP_MTH" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.None)
        {
          string strCategories = " (CATEGORY.CATEGORY in (1, 7, 8, 9)) ";
          string strPeriodAggregate = " Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.PRIOR_YR_MTH\", CRITERIA.TRAN_PERIOD_FROM, CRITERIA.TRAN_PERIOD_TO) ";
          ReplaceExpressionDP(2, ref expression, "CATEGORY.PRIOR_YEAR_DISP_MTH", "Sage.Expressions.Line50.CategoryHelper.AddPriorYear(false, CATEGORY.CATEGORY, (" + strCategories + " ?  ( " + strAssetLiability + " ?   Debit (( " + strPeriodAggregate + ")) :          ( " + strPeriodAggregate + ")) :  ( " + strAssetLiability + " ?   Debit (( " + strPeriodAggregate + ")) :          ( " + strPeriodAggregate + ")))) ");
          ((IElement)oExpression).Name = "CATEGORY.PRIOR_YEAR_DISP_MTH";
        }

        if (expression == "CATEGORY.PRIOR_YEAR_DISP_YTD" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.None)
        {
          string strCategories = " (CATEGORY.CATEGORY in (1, 7, 8, 9)) ";
          string strPeriodAggregate = " Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.PRIOR_YR_MTH\", 1, CRITERIA.TRAN_PERIOD_TO) ";
          ReplaceExpressionDP(2, ref expression, "CATEGORY.PRIOR_YEAR_DISP_YTD", "Sage.Expressions.Line50.CategoryHelper.AddPriorYear(true, CATEGORY.CATEGORY, (" + strCategories + " ?  ( " + strAssetLiability + " ?   Debit (( " + strPeriodAggregate + ")) :          ( " + strPeriodAggregate + ")) :  ( " + strAssetLiability + " ?   Debit ( " + strPeriodAggregate + ") : " + strPeriodAggregate+ "))) ");
          ((IElement)oExpression).Name = "CATEGORY.PRIOR_YEAR_DISP_YTD";
        }

        // This rule fires only when the whole expression is the token. After replacing, it turns
        // the aggregate function off.
        if (expression == "CATEGORY.PRIOR_YEAR_VAR_CALC_MTH")
        {
          // The result pairs the PL_CALC_MTH token, expanded on the next pass, with a direct
          // PRIOR_YEAR_DISP_MTH helper call.
          ReplaceExpressionDP(2, ref expression, "CATEGORY.PRIOR_YEAR_VAR_CALC_MTH", "(CATEGORY.PL_CALC_MTH - Sage.Expressions.Line50.CategoryHelper.PRIOR_YEAR_DISP_MTH(CATEGORY.CATEGORY))");
          ((EngineModel.Variable)oExpression).Function = EngineModel.VariableFunction.None;
        }

        if (expression == "CATEGORY.PRIOR_YEAR_VAR_CALC_YTD")
        {
          ReplaceExpressionDP(2, ref expression, "CATEGORY.PRIOR_YEAR_VAR_CALC_YTD", "(CATEGORY.PL_CALC_YTD - Sage.Expressions.Line50.CategoryHelper.PRIOR_YEAR_DISP_YTD(CATEGORY.CATEGORY))");
          ((EngineModel.Variable)oExpression).Function = EngineModel.VariableFunction.None;
        }

        // Both operands are tokens handled only by exact-match branches, so they remain as names
        // inside this difference.
        ReplaceExpressionDP(2, ref expression, "CATEGORY.PRIOR_YEAR_VAR_DISP_MTH", "(CATEGORY.DISP_MTH - CATEGORY.PRIOR_YEAR_DISP_MTH)");

        ReplaceExpressionDP(2, ref expression, "CATEGORY.PRIOR_YEAR_VAR_DISP_YTD", "(CATEGORY.DISP_YTD - CATEGORY.PRIOR_YEAR_DISP_YTD)");

        /* 
           SUM(
             - (
                 Reversed( 
                   PeriodAggregate(
                     "NOMINAL_LEDGER.PRIOR_YR_MTH", 1,
                     TABLE("CRITERIA").TRAN_PERIOD_TO
                   )
                 )
               ) * ( category.category in (1) ) 
           )
        */
        ReplaceExpressionDP(2, ref expression, "CATEGORY.SUM_SALES_MTH", "((CATEGORY.CATEGORY > 1) ? 0.0 : Reversed( Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.PRIOR_YR_MTH\", CRITERIA.TRAN_PERIOD_FROM, CRITERIA.TRAN_PERIOD_TO)))");

        /* 
           SUM(
             - (
                Reversed( PeriodAggregate("NOMINAL_LEDGER.BALANCE_MTH", 1, TABLE("CRITERIA").TRAN_PERIOD_TO) )
               ) *  ( category.category in (1))
           )
        */
        ReplaceExpressionDP(2, ref expression, "CATEGORY.SUM_SALES_YTD", "((CATEGORY.CATEGORY > 1) ? 0.0 : Reversed( Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", 1, CRITERIA.TRAN_PERIOD_TO)))");

        // For type 12 the profit and loss sum goes through CategoryHelper.Add with false and a 0.0
        // last argument. Other types take the helper's value Reversed.
        if (expression == "CATEGORY.SUM_PL_MTH" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.None )
        {
          if (_ReportType == 12)
            ReplaceExpressionDP(2, ref expression, "CATEGORY.SUM_PL_MTH", "Sage.Expressions.Line50.CategoryHelper.Add(false, CATEGORY.CATEGORY, Sage.Expressions.Line50.CategoryHelper.SUM_PL_MTH(CATEGORY.CATEGORY), 0.0)");
          else
            ReplaceExpressionDP(2, ref expression, "CATEGORY.SUM_PL_MTH", "Reversed(Sage.Expressions.Line50.CategoryHelper.SUM_PL_MTH(CATEGORY.CATEGORY))");
          ((IElement)oExpression).Name = "CATEGORY.SUM_PL_MTH";
        }

        // Year-to-date counterpart: type 12 passes true to Add, and other types reverse the
        // helper's value.
        if (expression == "CATEGORY.SUM_PL_YTD" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.None )
        {
          if (_ReportType == 12)
            ReplaceExpressionDP(2, ref expression, "CATEGORY.SUM_PL_YTD", "Sage.Expressions.Line50.CategoryHelper.Add(true, CATEGORY.CATEGORY, Sage.Expressions.Line50.CategoryHelper.SUM_PL_YTD(CATEGORY.CATEGORY), 0.0)");
          else
          {
            ReplaceExpressionDP(2, ref expression, "CATEGORY.SUM_PL_YTD", "Reversed(Sage.Expressions.Line50.CategoryHelper.SUM_PL_YTD(CATEGORY.CATEGORY))");
          }
          ((IElement)oExpression).Name = "CATEGORY.SUM_PL_YTD";
        }

        /*
        **
        **    #  SUM( ( category.sofa_id in (6, 7, 8, 12, 13, 14, 15, 16) )
        **    #       ? BALANCE_MTH     : 0)
        */
        ReplaceExpressionDP(2, ref expression, "CATEGORY.SUM_CURR_ASSET_MTH", " (Sage.Expressions.Line50.CategoryHelper.SUM_CURR_ASSET_MTH(CATEGORY.CATEGORY)) ");

        /*
        **
        **    #  SUM( ( category.sofa_id in (6, 7, 8, 12, 13, 14, 15, 16) )
        **    #       ? ( BALANCE_BF + 
        **            ( ( periodical_balance = 0 )
        **              ? BALANCE_MTH 
        **              : 0 ) ) : 0)
        */
        ReplaceExpressionDP(2, ref expression, "CATEGORY.SUM_CURR_ASSET_YTD", " (Sage.Expressions.Line50.CategoryHelper.SUM_CURR_ASSET_YTD(CATEGORY.CATEGORY)) ");

        /*
        **  SUM(category.sofa_id in (3, 4, 5) ? category.calc_mth : 0)
        */
        ReplaceExpressionDP(2, ref expression, "CATEGORY.SUM_CAPITAL_MTH", "Sage.Expressions.Line50.CategoryHelper.SUM_CAPITAL_MTH(CATEGORY.CATEGORY)");

        /*
        **  SUM(category.sofa_id in (3, 4, 5) ? category.CALC_YTD : 0)
        */
        ReplaceExpressionDP(2, ref expression, "CATEGORY.SUM_CAPITAL_YTD", "Sage.Expressions.Line50.CategoryHelper.SUM_CAPITAL_YTD(CATEGORY.CATEGORY)");

        /*
        **  PrevYearAdj = SUM( ( category.category in (2, 4, 5, 6, 7) )
        **             * ( ( periodical_balance = 0 )
        **                 ? ( BALANCE_BF + BALANCE_MTH )
        **                 : ( CRITERIA.PREV_YEAR_ADJ_TODATE ) ) )
        */
        if (expression == "CATEGORY.PREV_YEAR_ADJ" && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.None )
        {
          // Both branches reverse the adjustment. Type 12 also routes it through
          // CategoryHelper.Add with true and 0.0.
          if( _ReportType == 12 )
            ReplaceExpressionDP(2, ref expression, "CATEGORY.PREV_YEAR_ADJ", "Reversed(Sage.Expressions.Line50.CategoryHelper.Add(true, CATEGORY.CATEGORY, Sage.Expressions.Line50.CategoryHelper.PREV_YEAR_ADJ(CATEGORY.CATEGORY), 0.0))");
          else
            ReplaceExpressionDP(2, ref expression, "CATEGORY.PREV_YEAR_ADJ", "Reversed(Sage.Expressions.Line50.CategoryHelper.PREV_YEAR_ADJ(CATEGORY.CATEGORY))");
          ((IElement)oExpression).Name = "CATEGORY.PREV_YEAR_ADJ";
        }
        //  CRITERIA

        /*
        **  CRITERIA.TRAN_PERIOD_FROM = "Month {0}, {1}".FormatWith( 
        **             Criteria.TRAN_PERIOD_FROM, 
        **             DateTime(
        **                  ( COMPANY.START_MONTH + Criteria.TRAN_PERIOD_FROM - 1 <= 12) ? 
        **                   DateTime( 
        **                     COMPANY.FINANCIAL_YEAR, 
        **                     COMPANY.START_MONTH + Criteria.TRAN_PERIOD_FROM - 1, 
        **                     1
        **                   ) 
        **                   :
        **                   DateTime( 
        **                     COMPANY.FINANCIAL_YEAR + 1, 
        **                     ( COMPANY.START_MONTH + Criteria.TRAN_PERIOD_FROM - 1 ) % 12 , 
        **                     1
        **                   ), 
        **              "MMMM yyyy"
        **            )     
        **          ) 
        */        
        if( expression == "CRITERIA.TRAN_PERIOD_FROM" )
        {
          // The output still contains CRITERIA.TRAN_PERIOD_FROM, and the exact-match guard keeps
          // it from being rewritten again. Worked example: START_MONTH 4 and FROM 9 give 4 + 9 - 1
          // = 12, which is at most 12, so month 12 of FINANCIAL_YEAR. FROM 10 gives 13, so month
          // 13 % 12 = 1 of FINANCIAL_YEAR + 1.
          ReplaceExpression(ref expression, "CRITERIA.TRAN_PERIOD_FROM", "FormatString(\"Month {0}, {1}\",CRITERIA.TRAN_PERIOD_FROM, DateTimeToFormattedString( (COMPANY.START_MONTH + CRITERIA.TRAN_PERIOD_FROM - 1 <= 12) ? CreateDateTime( COMPANY.FINANCIAL_YEAR, COMPANY.START_MONTH + CRITERIA.TRAN_PERIOD_FROM - 1, 1) :CreateDateTime( COMPANY.FINANCIAL_YEAR + 1, (COMPANY.START_MONTH + CRITERIA.TRAN_PERIOD_FROM - 1) % 12 , 1), \"MMMM yyyy\"))");
        }
        /*
        **  CRITERIA.TRAN_PERIOD_TO = "Month {0}, {1}".FormatWith( 
        **             Criteria.TRAN_PERIOD_TO, 
        **             DateTime(
        **                  ( COMPANY.START_MONTH + Criteria.TRAN_PERIOD_TO  - 1 <= 12) ? 
        **                   DateTime( 
        **                     COMPANY.FINANCIAL_YEAR, 
        **                     COMPANY.START_MONTH + Criteria.TRAN_PERIOD_TO - 1, 
        **                     DaysInMonth(COMPANY.FINANCIAL_YEAR, COMPANY.START_MONTH + Criteria.TRAN_PERIOD_TO - 1) 
        **                   )
        **                   :
        **                   DateTime( 
        **                     COMPANY.FINANCIAL_YEAR + 1, 
        **                     ( COMPANY.START_MONTH + Criteria.TRAN_PERIOD_TO - 1 ) % 12 , 
        **                     DaysInMonth(COMPANY.FINANCIAL_YEAR, COMPANY.START_MONTH + Criteria.TRAN_PERIOD_TO - 1) 
        **                   ), 
        **               "MMMM yyyy"
        **             )
        **           )
        */

        if (expression == "CRITERIA.TRAN_PERIOD_TO")
        {
          // Same year and month choice as TRAN_PERIOD_FROM, but the day is the month's last, taken
          // from DaysInMonth. It is guarded by the same exact match because the output contains
          // its own token.
          ReplaceExpression(ref expression, "CRITERIA.TRAN_PERIOD_TO", "FormatString(\"Month {0}, {1}\",CRITERIA.TRAN_PERIOD_TO, DateTimeToFormattedString( (COMPANY.START_MONTH + CRITERIA.TRAN_PERIOD_TO  - 1 <= 12) ? CreateDateTime( COMPANY.FINANCIAL_YEAR, COMPANY.START_MONTH + CRITERIA.TRAN_PERIOD_TO - 1, DaysInMonth(COMPANY.FINANCIAL_YEAR, COMPANY.START_MONTH + CRITERIA.TRAN_PERIOD_TO - 1)) : CreateDateTime( COMPANY.FINANCIAL_YEAR + 1, (COMPANY.START_MONTH + CRITERIA.TRAN_PERIOD_TO - 1) % 12 , DaysInMonth(COMPANY.FINANCIAL_YEAR, COMPANY.START_MONTH + CRITERIA.TRAN_PERIOD_TO - 1)), \"MMMM yyyy\"))");
        }

        //  Nominal Ledger
        /*
        **  NOMINAL_LEDGER.PERIOD_BALANCE = Sage.Expressions.Line50.Period.PeriodAggregate("NOMINAL_LEDGER.BALANCE_MTH", 0, CRITERIA.BAL_PERIOD)
        */
        if (expression.Contains("NOMINAL_LEDGER.PERIOD_BALANCE"))
        {
          // Uses a plain Contains and String.Replace instead of ContainsToken, so the name is
          // rewritten wherever it appears, including at the very end of a longer formula. The
          // change is still counted, so another pass runs.
          _iChangeCount++;

          // The aggregate starts at period 0 and ends at CRITERIA.BAL_PERIOD.
          expression = expression.Replace("NOMINAL_LEDGER.PERIOD_BALANCE", "Sage.Expressions.Line50.Period.PeriodAggregate(\"NOMINAL_LEDGER.BALANCE_MTH\", 0, CRITERIA.BAL_PERIOD)");
        }
        //  Stock calculations
        //
        //  PRICE
        string strSalesPrice = " (PRICE.TYPE=\"S\") ?\n" + GetPriceExpression("", "PRICE", "SALES_LEDGER_CURRENCY", "STOCK") + "\n : \n" + GetPriceExpression("PRICE_LIST", "PRICE", "PRICE_LIST_CURRENCY", "STOCK");
        // strSalesPrice is rebuilt on every pass. Rows of PRICE.TYPE "S" are priced with the sales
        // ledger currency and no price-list table, so GetPriceExpression supplies false and 0.0.
        // Other rows use PRICE_LIST and its currency.
        ReplaceExpressionDP(2, ref expression, "PRICE.SALES_PRICE", strSalesPrice);

        // The same sales price is converted to base currency at the rate matching the price type,
        // then rounded to 2 places.
        ReplaceExpressionDP(2,ref expression, "PRICE.LIST_PRICE_BASE", " RoundDP( ForeignToBase( PRICE.TYPE=\"S\" ?\n    SALES_LEDGER_CURRENCY.RATE :\n    PRICE_LIST_CURRENCY.RATE,\n" + strSalesPrice + "\n), 2) ");

        // The currency code is chosen on the same PRICE.TYPE test as the rate above, so the code
        // and the rate always come from the same table.
        ReplaceExpression(ref expression, "PRICE.LIST_PRICE_CURRENCY", "PRICE.TYPE=\"S\" ? SALES_LEDGER_CURRENCY.CODE : PRICE_LIST_CURRENCY.CODE");

        //
        //
        //  STOCK
        /*
        ** # SUM( ORDER_ITEM.ALLOCATED_QTY ) 
        **    SUM( SOP_ITEM.QTY_ALLOCATED)
        */
        ReplaceExpression(ref expression, "SOP_ITEM.CUM_QTY_ALLOC", "Sum( SOP_ITEM.QTY_ALLOCATED) ");

        /*
        **  # SUM( ORDER_ITEM.ORDERED_QTY - ORDER_ITEM.ALLOCATED_QTY - ORDER_ITEM.DELIVERED_QTY )
        **   SUM( SOP_ITEM.QTY_ORDER - SOP_ITEM.QTY_ALLOCATED - SOP_ITEM.QTY_DELIVERED)
        */
        ReplaceExpression(ref expression, "SOP_ITEM.CUM_QTY_NOT_ALLOC", "Sum( SOP_ITEM.QTY_ORDER - SOP_ITEM.QTY_ALLOCATED - SOP_ITEM.QTY_DELIVERED) ");

        /*
        **  # Reversed(STOCK.QTY_IN_STOCK - STOCK.QTY_ALLOCATED - SOP_ITEM.CUM_QTY_NOT_ALLOC + STOCK.QTY_ON_ORDER)
        **    Credit(STOCK.QTY_IN_STOCK - STOCK.QTY_ALLOCATED - SOP_ITEM.CUM_QTY_NOT_ALLOC + STOCK.QTY_ON_ORDER)
        */
        ReplaceExpression(ref expression, "SOP_ITEM.CUM_QTY_FREE_ON_ORDER", " Credit(STOCK.QTY_IN_STOCK - STOCK.QTY_ALLOCATED - SOP_ITEM.CUM_QTY_NOT_ALLOC + STOCK.QTY_ON_ORDER) ");

        /* 
        **  # Reversed(If( STOCK.QTY_IN_STOCK - STOCK.QTY_ALLOCATED - SOP_ITEM.CUM_QTY_NOT_ALLOC + STOCK.QTY_ON_ORDER 
        **    Credit(STOCK.QTY_IN_STOCK - STOCK.QTY_ALLOCATED - SOP_ITEM.CUM_QTY_NOT_ALLOC + STOCK.QTY_ON_ORDER)
        */
        ReplaceExpression(ref expression, "SOP_ITEM.CUM_QTY_SHORT", " Credit(STOCK.QTY_IN_STOCK - STOCK.QTY_ALLOCATED - SOP_ITEM.CUM_QTY_NOT_ALLOC + STOCK.QTY_ON_ORDER)");

        /*
        **  # STOCK.QTY_IN_STOCK - STOCK.QTY_ALLOCATED - SOP_ITEM.CUM_QTY_NOT_ALLOC
        **    STOCK.QTY_IN_STOCK - STOCK.QTY_ALLOCATED - SOP_ITEM.CUM_QTY_NOT_ALLOC
        */
        ReplaceExpression(ref expression, "SOP_ITEM.CUM_QTY_FREE_STOCK", " STOCK.QTY_IN_STOCK - STOCK.QTY_ALLOCATED - SOP_ITEM.CUM_QTY_NOT_ALLOC ");

        /*
        **  # If(STOCK.QTY_REORDER_LEVEL - (STOCK.QTY_IN_STOCK + STOCK.QTY_ON_ORDER - STOCK.QTY_ALLOCATED) < 0, Max (SOP_ITEM.CUM_QTY_SHORT, STOCK.QTY_REORDER), 0) 
        **    (STOCK.QTY_REORDER_LEVEL - (STOCK.QTY_IN_STOCK + STOCK.QTY_ON_ORDER - STOCK.QTY_ALLOCATED) < 0.0) ? Max (SOP_ITEM.CUM_QTY_SHORT, STOCK.QTY_REORDER) : 0.0
        */
        ReplaceExpression(ref expression, "SOP_ITEM.CUM_QTY_REORDER", " (STOCK.QTY_REORDER_LEVEL - (STOCK.QTY_IN_STOCK + STOCK.QTY_ON_ORDER - STOCK.QTY_ALLOCATED) < 0.0) ? Max (SOP_ITEM.CUM_QTY_SHORT, STOCK.QTY_REORDER) : 0.0 ");

        /*
        **  STOCK.CUM_PROFIT_MARGIN = 100 * ( 
        **         3419     SUM(  STOCK.SALES_BF          * (Criteria.TRAN_PERIOD_FROM  = 0 )       ? 1 : 0 + 
        *             STOCK.SALES_MTH1        * (Criteria.TRAN_PERIOD_FROM  <= 1  and Criteria.TRAN_PERIOD_TO >= 1)   ? 1 : 0 + 
        *             STOCK.SALES_MTH2        * (Criteria.TRAN_PERIOD_FROM  <= 2  and Criteria.TRAN_PERIOD_TO >= 2)   ? 1 : 0 + 
        *             STOCK.SALES_MTH3        * (Criteria.TRAN_PERIOD_FROM  <= 3  and Criteria.TRAN_PERIOD_TO >= 3)   ? 1 : 0 + 
        *             STOCK.SALES_MTH4        * (Criteria.TRAN_PERIOD_FROM  <= 4  and Criteria.TRAN_PERIOD_TO >= 4)   ? 1 : 0 + 
        *             STOCK.SALES_MTH5        * (Criteria.TRAN_PERIOD_FROM  <= 5  and Criteria.TRAN_PERIOD_TO >= 5)   ? 1 : 0 + 
        *             STOCK.SALES_MTH6        * (Criteria.TRAN_PERIOD_FROM  <= 6  and Criteria.TRAN_PERIOD_TO >= 6)   ? 1 : 0 + 
        *             STOCK.SALES_MTH7        * (Criteria.TRAN_PERIOD_FROM  <= 7  and Criteria.TRAN_PERIOD_TO >= 7)   ? 1 : 0 + 
        *             STOCK.SALES_MTH8        * (Criteria.TRAN_PERIOD_FROM  <= 8  and Criteria.TRAN_PERIOD_TO >= 8)   ? 1 : 0 + 
        *             STOCK.SALES_MTH9        * (Criteria.TRAN_PERIOD_FROM  <= 9  and Criteria.TRAN_PERIOD_TO >= 9)   ? 1 : 0 + 
        *             STOCK.SALES_MTH10       * (Criteria.TRAN_PERIOD_FROM  <= 10 and Criteria.TRAN_PERIOD_TO >= 10)  ? 1 : 0 + 
        *             STOCK.SALES_MTH11       * (Criteria.TRAN_PERIOD_FROM  <= 11 and Criteria.TRAN_PERIOD_TO >= 11)  ? 1 : 0 + 
        *             STOCK.SALES_MTH12       * (Criteria.TRAN_PERIOD_FROM  <= 12 and Criteria.TRAN_PERIOD_TO >= 12)  ? 1 : 0 + 
        *             STOCK.SALES_FUTURE      * (Criteria.TRAN_PERIOD_TO    =  13)                                   ? 1 : 0 
        **    -  
        **         SUM(  STOCK.COST_BF      * (Criteria.TRAN_PERIOD_FROM  = 0 )       ? 1 : 0 + 
        *             STOCK.COST_MTH1        * (Criteria.TRAN_PERIOD_FROM  <= 1  and Criteria.TRAN_PERIOD_TO >= 1)   ? 1 : 0 + 
        *             STOCK.COST_MTH2        * (Criteria.TRAN_PERIOD_FROM  <= 2  and Criteria.TRAN_PERIOD_TO >= 2)   ? 1 : 0 + 
        *             STOCK.COST_MTH3        * (Criteria.TRAN_PERIOD_FROM  <= 3  and Criteria.TRAN_PERIOD_TO >= 3)   ? 1 : 0 + 
        *             STOCK.COST_MTH4        * (Criteria.TRAN_PERIOD_FROM  <= 4  and Criteria.TRAN_PERIOD_TO >= 4)   ? 1 : 0 + 
        *             STOCK.COST_MTH5        * (Criteria.TRAN_PERIOD_FROM  <= 5  and Criteria.TRAN_PERIOD_TO >= 5)   ? 1 : 0 + 
        *             STOCK.COST_MTH6        * (Criteria.TRAN_PERIOD_FROM  <= 6  and Criteria.TRAN_PERIOD_TO >= 6)   ? 1 : 0 + 
        *             STOCK.COST_MTH7        * (Criteria.TRAN_PERIOD_FROM  <= 7  and Criteria.TRAN_PERIOD_TO >= 7)   ? 1 : 0 + 
        *             STOCK.COST_MTH8        * (Criteria.TRAN_PERIOD_FROM  <= 8  and Criteria.TRAN_PERIOD_TO >= 8)   ? 1 : 0 + 
        *             STOCK.COST_MTH9        * (Criteria.TRAN_PERIOD_FROM  <= 9  and Criteria.TRAN_PERIOD_TO >= 9)   ? 1 : 0 + 
        *             STOCK.COST_MTH10       * (Criteria.TRAN_PERIOD_FROM  <= 10 and Criteria.TRAN_PERIOD_TO >= 10)  ? 1 : 0 + 
        *             STOCK.COST_MTH11       * (Criteria.TRAN_PERIOD_FROM  <= 11 and Criteria.TRAN_PERIOD_TO >= 11)  ? 1 : 0 + 
        *             STOCK.COST_MTH12       * (Criteria.TRAN_PERIOD_FROM  <= 12 and Criteria.TRAN_PERIOD_TO >= 12)  ? 1 : 0 + 
        *             STOCK.COST_FUTURE      * (Criteria.TRAN_PERIOD_TO    =  13)                                   ? 1 : 0 
        **    )/  
        **         SUM(  STOCK.SALES_BF     * (Criteria.TRAN_PERIOD_FROM  = 0 )       ? 1 : 0 + 
        *             STOCK.SALES_MTH1       * (Criteria.TRAN_PERIOD_FROM  <= 1  and Criteria.TRAN_PERIOD_TO >= 1)   ? 1 : 0 + 
        *             STOCK.SALES_MTH2       * (Criteria.TRAN_PERIOD_FROM  <= 2  and Criteria.TRAN_PERIOD_TO >= 2)   ? 1 : 0 + 
        *             STOCK.SALES_MTH3       * (Criteria.TRAN_PERIOD_FROM  <= 3  and Criteria.TRAN_PERIOD_TO >= 3)   ? 1 : 0 + 
        *             STOCK.SALES_MTH4       * (Criteria.TRAN_PERIOD_FROM  <= 4  and Criteria.TRAN_PERIOD_TO >= 4)   ? 1 : 0 + 
        *             STOCK.SALES_MTH5       * (Criteria.TRAN_PERIOD_FROM  <= 5  and Criteria.TRAN_PERIOD_TO >= 5)   ? 1 : 0 + 
        *             STOCK.SALES_MTH6       * (Criteria.TRAN_PERIOD_FROM  <= 6  and Criteria.TRAN_PERIOD_TO >= 6)   ? 1 : 0 + 
        *             STOCK.SALES_MTH7       * (Criteria.TRAN_PERIOD_FROM  <= 7  and Criteria.TRAN_PERIOD_TO >= 7)   ? 1 : 0 + 
        *             STOCK.SALES_MTH8       * (Criteria.TRAN_PERIOD_FROM  <= 8  and Criteria.TRAN_PERIOD_TO >= 8)   ? 1 : 0 + 
        *             STOCK.SALES_MTH9       * (Criteria.TRAN_PERIOD_FROM  <= 9  and Criteria.TRAN_PERIOD_TO >= 9)   ? 1 : 0 + 
        *             STOCK.SALES_MTH10      * (Criteria.TRAN_PERIOD_FROM  <= 10 and Criteria.TRAN_PERIOD_TO >= 10)  ? 1 : 0 + 
        *             STOCK.SALES_MTH11      * (Criteria.TRAN_PERIOD_FROM  <= 11 and Criteria.TRAN_PERIOD_TO >= 11)  ? 1 : 0 + 
        *             STOCK.SALES_MTH12      * (Criteria.TRAN_PERIOD_FROM  <= 12 and Criteria.TRAN_PERIOD_TO >= 12)  ? 1 : 0 + 
        *             STOCK.SALES_FUTURE     * (Criteria.TRAN_PERIOD_TO    =  13)                                   ? 1 : 0 
        **   )
        */
        if (expression == "STOCK.CUM_PROFIT_MARGIN")
        {
          // Each month column counts only when its month lies between TRAN_PERIOD_FROM and
          // TRAN_PERIOD_TO. The BF column counts when FROM is 0, and FUTURE when TO is 13. With
          // FROM 3 and TO 5, only MTH3, MTH4 and MTH5 are multiplied by 1.0 and every other term
          // by 0.0; the margin is 100 times sales minus cost, divided by sales, over those
          // columns.
          ReplaceExpression(ref expression, "STOCK.CUM_PROFIT_MARGIN", "100.0 * (SUM(STOCK.SALES_BF     * ((CRITERIA.TRAN_PERIOD_FROM  = 0                                  )  ? 1.0 : 0.0) + STOCK.SALES_MTH1   * ((CRITERIA.TRAN_PERIOD_FROM <= 1  and CRITERIA.TRAN_PERIOD_TO >= 1)  ? 1.0 : 0.0) + STOCK.SALES_MTH2   * ((CRITERIA.TRAN_PERIOD_FROM <= 2  and CRITERIA.TRAN_PERIOD_TO >= 2)  ? 1.0 : 0.0) + STOCK.SALES_MTH3   * ((CRITERIA.TRAN_PERIOD_FROM <= 3  and CRITERIA.TRAN_PERIOD_TO >= 3)  ? 1.0 : 0.0) + STOCK.SALES_MTH4   * ((CRITERIA.TRAN_PERIOD_FROM <= 4  and CRITERIA.TRAN_PERIOD_TO >= 4)  ? 1.0 : 0.0) + STOCK.SALES_MTH5   * ((CRITERIA.TRAN_PERIOD_FROM <= 5  and CRITERIA.TRAN_PERIOD_TO >= 5)  ? 1.0 : 0.0) + STOCK.SALES_MTH6   * ((CRITERIA.TRAN_PERIOD_FROM <= 6  and CRITERIA.TRAN_PERIOD_TO >= 6)  ? 1.0 : 0.0) + STOCK.SALES_MTH7   * ((CRITERIA.TRAN_PERIOD_FROM <= 7  and CRITERIA.TRAN_PERIOD_TO >= 7)  ? 1.0 : 0.0) + STOCK.SALES_MTH8   * ((CRITERIA.TRAN_PERIOD_FROM <= 8  and CRITERIA.TRAN_PERIOD_TO >= 8)  ? 1.0 : 0.0) + STOCK.SALES_MTH9   * ((CRITERIA.TRAN_PERIOD_FROM <= 9  and CRITERIA.TRAN_PERIOD_TO >= 9)  ? 1.0 : 0.0) + STOCK.SALES_MTH10  * ((CRITERIA.TRAN_PERIOD_FROM <= 10 and CRITERIA.TRAN_PERIOD_TO >= 10) ? 1.0 : 0.0) + STOCK.SALES_MTH11  * ((CRITERIA.TRAN_PERIOD_FROM <= 11 and CRITERIA.TRAN_PERIOD_TO >= 11) ? 1.0 : 0.0) + STOCK.SALES_MTH12  * ((CRITERIA.TRAN_PERIOD_FROM <= 12 and CRITERIA.TRAN_PERIOD_TO >= 12) ? 1.0 : 0.0) + STOCK.SALES_FUTURE * ((                                    CRITERIA.TRAN_PERIOD_TO  = 13) ? 1.0 : 0.0)   ) -  SUM(STOCK.COST_BF     * ((CRITERIA.TRAN_PERIOD_FROM  = 0                                  )  ? 1.0 : 0.0) + STOCK.COST_MTH1   * ((CRITERIA.TRAN_PERIOD_FROM <= 1  and CRITERIA.TRAN_PERIOD_TO >= 1)  ? 1.0 : 0.0) + STOCK.COST_MTH2   * ((CRITERIA.TRAN_PERIOD_FROM <= 2  and CRITERIA.TRAN_PERIOD_TO >= 2)  ? 1.0 : 0.0) + STOCK.COST_MTH3   * ((CRITERIA.TRAN_PERIOD_FROM <= 3  and CRITERIA.TRAN_PERIOD_TO >= 3)  ? 1.0 : 0.0) + STOCK.COST_MTH4   * ((CRITERIA.TRAN_PERIOD_FROM <= 4  and CRITERIA.TRAN_PERIOD_TO >= 4)  ? 1.0 : 0.0) + STOCK.COST_MTH5   * ((CRITERIA.TRAN_PERIOD_FROM <= 5  and CRITERIA.TRAN_PERIOD_TO >= 5)  ? 1.0 : 0.0) + STOCK.COST_MTH6   * ((CRITERIA.TRAN_PERIOD_FROM <= 6  and CRITERIA.TRAN_PERIOD_TO >= 6)  ? 1.0 : 0.0) + STOCK.COST_MTH7   * ((CRITERIA.TRAN_PERIOD_FROM <= 7  and CRITERIA.TRAN_PERIOD_TO >= 7)  ? 1.0 : 0.0) + STOCK.COST_MTH8   * ((CRITERIA.TRAN_PERIOD_FROM <= 8  and CRITERIA.TRAN_PERIOD_TO >= 8)  ? 1.0 : 0.0) + STOCK.COST_MTH9   * ((CRITERIA.TRAN_PERIOD_FROM <= 9  and CRITERIA.TRAN_PERIOD_TO >= 9)  ? 1.0 : 0.0) + STOCK.COST_MTH10  * ((CRITERIA.TRAN_PERIOD_FROM <= 10 and CRITERIA.TRAN_PERIOD_TO >= 10) ? 1.0 : 0.0) + STOCK.COST_MTH11  * ((CRITERIA.TRAN_PERIOD_FROM <= 11 and CRITERIA.TRAN_PERIOD_TO >= 11) ? 1.0 : 0.0) + STOCK.COST_MTH12  * ((CRITERIA.TRAN_PERIOD_FROM <= 12 and CRITERIA.TRAN_PERIOD_TO >= 12) ? 1.0 : 0.0) + STOCK.COST_FUTURE * ((                                    CRITERIA.TRAN_PERIOD_TO  = 13) ? 1.0 : 0.0)   )) /  SUM(STOCK.SALES_BF     * ((CRITERIA.TRAN_PERIOD_FROM  = 0                                  )  ? 1.0 : 0.0) + STOCK.SALES_MTH1   * ((CRITERIA.TRAN_PERIOD_FROM <= 1  and CRITERIA.TRAN_PERIOD_TO >= 1)  ? 1.0 : 0.0) + STOCK.SALES_MTH2   * ((CRITERIA.TRAN_PERIOD_FROM <= 2  and CRITERIA.TRAN_PERIOD_TO >= 2)  ? 1.0 : 0.0) + STOCK.SALES_MTH3   * ((CRITERIA.TRAN_PERIOD_FROM <= 3  and CRITERIA.TRAN_PERIOD_TO >= 3)  ? 1.0 : 0.0) + STOCK.SALES_MTH4   * ((CRITERIA.TRAN_PERIOD_FROM <= 4  and CRITERIA.TRAN_PERIOD_TO >= 4)  ? 1.0 : 0.0) + STOCK.SALES_MTH5   * ((CRITERIA.TRAN_PERIOD_FROM <= 5  and CRITERIA.TRAN_PERIOD_TO >= 5)  ? 1.0 : 0.0) + STOCK.SALES_MTH6   * ((CRITERIA.TRAN_PERIOD_FROM <= 6  and CRITERIA.TRAN_PERIOD_TO >= 6)  ? 1.0 : 0.0) + STOCK.SALES_MTH7   * ((CRITERIA.TRAN_PERIOD_FROM <= 7  and CRITERIA.TRAN_PERIOD_TO >= 7)  ? 1.0 : 0.0) + STOCK.SALES_MTH8   * ((CRITERIA.TRAN_PERIOD_FROM <= 8  and CRITERIA.TRAN_PERIOD_TO >= 8)  ? 1.0 : 0.0) + STOCK.SALES_MTH9   * ((CRITERIA.TRAN_PERIOD_FROM <= 9  and CRITERIA.TRAN_PERIOD_TO >= 9)  ? 1.0 : 0.0) + STOCK.SALES_MTH10  * ((CRITERIA.TRAN_PERIOD_FROM <= 10 and CRITERIA.TRAN_PERIOD_TO >= 10) ? 1.0 : 0.0) + STOCK.SALES_MTH11  * ((CRITERIA.TRAN_PERIOD_FROM <= 11 and CRITERIA.TRAN_PERIOD_TO >= 11) ? 1.0 : 0.0) + STOCK.SALES_MTH12  * ((CRITERIA.TRAN_PERIOD_FROM <= 12 and CRITERIA.TRAN_PERIOD_TO >= 12) ? 1.0 : 0.0) + STOCK.SALES_FUTURE * ((                                    CRITERIA.TRAN_PERIOD_TO  = 13) ? 1.0 : 0.0)   )");

          if (oExpression != null)
            ((IElement)oExpression).Name = "STOCK.CUM_PROFIT_MARGIN";
        }

        /*
        **  SUM(
        **    STOCK.QTY_SOLD_BF       * (Criteria.TRAN_PERIOD_FROM  = 0)        ? 1 : 0 + 
        *    STOCK.QTY_SOLD_MTH1     * (Criteria.TRAN_PERIOD_FROM  <= 1  and Criteria.TRAN_PERIOD_TO >= 1)   ? 1 : 0 + 
        *    STOCK.QTY_SOLD_MTH2     * (Criteria.TRAN_PERIOD_FROM  <= 2  and Criteria.TRAN_PERIOD_TO >= 2)   ? 1 : 0 + 
        *    STOCK.QTY_SOLD_MTH3     * (Criteria.TRAN_PERIOD_FROM  <= 3  and Criteria.TRAN_PERIOD_TO >= 3)   ? 1 : 0 + 
        *    STOCK.QTY_SOLD_MTH4     * (Criteria.TRAN_PERIOD_FROM  <= 4  and Criteria.TRAN_PERIOD_TO >= 4)   ? 1 : 0 + 
        *    STOCK.QTY_SOLD_MTH5     * (Criteria.TRAN_PERIOD_FROM  <= 5  and Criteria.TRAN_PERIOD_TO >= 5)   ? 1 : 0 + 
        *    STOCK.QTY_SOLD_MTH6     * (Criteria.TRAN_PERIOD_FROM  <= 6  and Criteria.TRAN_PERIOD_TO >= 6)   ? 1 : 0 + 
        *    STOCK.QTY_SOLD_MTH7     * (Criteria.TRAN_PERIOD_FROM  <= 7  and Criteria.TRAN_PERIOD_TO >= 7)   ? 1 : 0 + 
        *    STOCK.QTY_SOLD_MTH8     * (Criteria.TRAN_PERIOD_FROM  <= 8  and Criteria.TRAN_PERIOD_TO >= 8)   ? 1 : 0 + 
        *    STOCK.QTY_SOLD_MTH9     * (Criteria.TRAN_PERIOD_FROM  <= 9  and Criteria.TRAN_PERIOD_TO >= 9)   ? 1 : 0 + 
        *    STOCK.QTY_SOLD_MTH10    * (Criteria.TRAN_PERIOD_FROM  <= 10 and Criteria.TRAN_PERIOD_TO >= 10)  ? 1 : 0 + 
        *    STOCK.QTY_SOLD_MTH11    * (Criteria.TRAN_PERIOD_FROM  <= 11 and Criteria.TRAN_PERIOD_TO >= 11)  ? 1 : 0 + 
        *    STOCK.QTY_SOLD_MTH12    * (Criteria.TRAN_PERIOD_FROM  <= 12 and Criteria.TRAN_PERIOD_TO >= 12)  ? 1 : 0 + 
        *    STOCK.QTY_SOLD_FUTURE   * (Criteria.TRAN_PERIOD_TO    =  13)  ? 1 : 0
        * 
        */
        ReplaceExpression(ref expression, "STOCK.PERIOD_QTY_SOLD", "STOCK.QTY_SOLD_BF     * ((CRITERIA.TRAN_PERIOD_FROM  = 0                                  )  ? 1.0 : 0.0) + STOCK.QTY_SOLD_MTH1   * ((CRITERIA.TRAN_PERIOD_FROM <= 1  and CRITERIA.TRAN_PERIOD_TO >= 1)  ? 1.0 : 0.0) + STOCK.QTY_SOLD_MTH2   * ((CRITERIA.TRAN_PERIOD_FROM <= 2  and CRITERIA.TRAN_PERIOD_TO >= 2)  ? 1.0 : 0.0) + STOCK.QTY_SOLD_MTH3   * ((CRITERIA.TRAN_PERIOD_FROM <= 3  and CRITERIA.TRAN_PERIOD_TO >= 3)  ? 1.0 : 0.0) + STOCK.QTY_SOLD_MTH4   * ((CRITERIA.TRAN_PERIOD_FROM <= 4  and CRITERIA.TRAN_PERIOD_TO >= 4)  ? 1.0 : 0.0) + STOCK.QTY_SOLD_MTH5   * ((CRITERIA.TRAN_PERIOD_FROM <= 5  and CRITERIA.TRAN_PERIOD_TO >= 5)  ? 1.0 : 0.0) + STOCK.QTY_SOLD_MTH6   * ((CRITERIA.TRAN_PERIOD_FROM <= 6  and CRITERIA.TRAN_PERIOD_TO >= 6)  ? 1.0 : 0.0) + STOCK.QTY_SOLD_MTH7   * ((CRITERIA.TRAN_PERIOD_FROM <= 7  and CRITERIA.TRAN_PERIOD_TO >= 7)  ? 1.0 : 0.0) + STOCK.QTY_SOLD_MTH8   * ((CRITERIA.TRAN_PERIOD_FROM <= 8  and CRITERIA.TRAN_PERIOD_TO >= 8)  ? 1.0 : 0.0) + STOCK.QTY_SOLD_MTH9   * ((CRITERIA.TRAN_PERIOD_FROM <= 9  and CRITERIA.TRAN_PERIOD_TO >= 9)  ? 1.0 : 0.0) + STOCK.QTY_SOLD_MTH10  * ((CRITERIA.TRAN_PERIOD_FROM <= 10 and CRITERIA.TRAN_PERIOD_TO >= 10) ? 1.0 : 0.0) + STOCK.QTY_SOLD_MTH11  * ((CRITERIA.TRAN_PERIOD_FROM <= 11 and CRITERIA.TRAN_PERIOD_TO >= 11) ? 1.0 : 0.0) + STOCK.QTY_SOLD_MTH12  * ((CRITERIA.TRAN_PERIOD_FROM <= 12 and CRITERIA.TRAN_PERIOD_TO >= 12) ? 1.0 : 0.0) + STOCK.QTY_SOLD_FUTURE * ((                                    CRITERIA.TRAN_PERIOD_TO  = 13) ? 1.0 : 0.0)   ");

        /*
        **  SUM(
        **  STOCK.SALES_BF     * (Criteria.TRAN_PERIOD_FROM  = 0)        ? 1 : 0 + 
        *  STOCK.SALES_MTH1   * (Criteria.TRAN_PERIOD_FROM  <= 1  and Criteria.TRAN_PERIOD_TO >= 1)   ? 1 : 0 + 
        *  STOCK.SALES_MTH2   * (Criteria.TRAN_PERIOD_FROM  <= 2  and Criteria.TRAN_PERIOD_TO >= 2)   ? 1 : 0 + 
        *  STOCK.SALES_MTH3   * (Criteria.TRAN_PERIOD_FROM  <= 3  and Criteria.TRAN_PERIOD_TO >= 3)   ? 1 : 0 + 
        *  STOCK.SALES_MTH4   * (Criteria.TRAN_PERIOD_FROM  <= 4  and Criteria.TRAN_PERIOD_TO >= 4)   ? 1 : 0 + 
        *  STOCK.SALES_MTH5   * (Criteria.TRAN_PERIOD_FROM  <= 5  and Criteria.TRAN_PERIOD_TO >= 5)   ? 1 : 0 + 
        *  STOCK.SALES_MTH6   * (Criteria.TRAN_PERIOD_FROM  <= 6  and Criteria.TRAN_PERIOD_TO >= 6)   ? 1 : 0 + 
        *  STOCK.SALES_MTH7   * (Criteria.TRAN_PERIOD_FROM  <= 7  and Criteria.TRAN_PERIOD_TO >= 7)   ? 1 : 0 + 
        *  STOCK.SALES_MTH8   * (Criteria.TRAN_PERIOD_FROM  <= 8  and Criteria.TRAN_PERIOD_TO >= 8)   ? 1 : 0 + 
        *  STOCK.SALES_MTH9   * (Criteria.TRAN_PERIOD_FROM  <= 9  and Criteria.TRAN_PERIOD_TO >= 9)   ? 1 : 0 + 
        *  STOCK.SALES_MTH10  * (Criteria.TRAN_PERIOD_FROM  <= 10 and Criteria.TRAN_PERIOD_TO >= 10)  ? 1 : 0 + 
        *  STOCK.SALES_MTH11  * (Criteria.TRAN_PERIOD_FROM  <= 11 and Criteria.TRAN_PERIOD_TO >= 11)  ? 1 : 0 + 
        *  STOCK.SALES_MTH12  * (Criteria.TRAN_PERIOD_FROM  <= 12 and Criteria.TRAN_PERIOD_TO >= 12)  ? 1 : 0 + 
        *  STOCK.SALES_FUTURE * (Criteria.TRAN_PERIOD_TO    =  13)  ? 1 : 0
        */
        if (expression == "STOCK.PERIOD_SALES")
        {
          // Uses the same per-column 1.0 or 0.0 weighting as the margin formula. The result is a
          // row-level sum with no SUM wrapper.
          ReplaceExpression(ref expression, "STOCK.PERIOD_SALES", "STOCK.SALES_BF     * ((CRITERIA.TRAN_PERIOD_FROM  = 0                                  )  ? 1.0 : 0.0) + STOCK.SALES_MTH1   * ((CRITERIA.TRAN_PERIOD_FROM <= 1  and CRITERIA.TRAN_PERIOD_TO >= 1)  ? 1.0 : 0.0) + STOCK.SALES_MTH2   * ((CRITERIA.TRAN_PERIOD_FROM <= 2  and CRITERIA.TRAN_PERIOD_TO >= 2)  ? 1.0 : 0.0) + STOCK.SALES_MTH3   * ((CRITERIA.TRAN_PERIOD_FROM <= 3  and CRITERIA.TRAN_PERIOD_TO >= 3)  ? 1.0 : 0.0) + STOCK.SALES_MTH4   * ((CRITERIA.TRAN_PERIOD_FROM <= 4  and CRITERIA.TRAN_PERIOD_TO >= 4)  ? 1.0 : 0.0) + STOCK.SALES_MTH5   * ((CRITERIA.TRAN_PERIOD_FROM <= 5  and CRITERIA.TRAN_PERIOD_TO >= 5)  ? 1.0 : 0.0) + STOCK.SALES_MTH6   * ((CRITERIA.TRAN_PERIOD_FROM <= 6  and CRITERIA.TRAN_PERIOD_TO >= 6)  ? 1.0 : 0.0) + STOCK.SALES_MTH7   * ((CRITERIA.TRAN_PERIOD_FROM <= 7  and CRITERIA.TRAN_PERIOD_TO >= 7)  ? 1.0 : 0.0) + STOCK.SALES_MTH8   * ((CRITERIA.TRAN_PERIOD_FROM <= 8  and CRITERIA.TRAN_PERIOD_TO >= 8)  ? 1.0 : 0.0) + STOCK.SALES_MTH9   * ((CRITERIA.TRAN_PERIOD_FROM <= 9  and CRITERIA.TRAN_PERIOD_TO >= 9)  ? 1.0 : 0.0) + STOCK.SALES_MTH10  * ((CRITERIA.TRAN_PERIOD_FROM <= 10 and CRITERIA.TRAN_PERIOD_TO >= 10) ? 1.0 : 0.0) + STOCK.SALES_MTH11  * ((CRITERIA.TRAN_PERIOD_FROM <= 11 and CRITERIA.TRAN_PERIOD_TO >= 11) ? 1.0 : 0.0) + STOCK.SALES_MTH12  * ((CRITERIA.TRAN_PERIOD_FROM <= 12 and CRITERIA.TRAN_PERIOD_TO >= 12) ? 1.0 : 0.0) + STOCK.SALES_FUTURE * ((                                    CRITERIA.TRAN_PERIOD_TO  = 13) ? 1.0 : 0.0)   ");
          // Only a Variable without an aggregate function is renamed; a summed variable keeps its
          // existing name.
          if (oExpression != null && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.None )
          {
            ((IElement)oExpression).Name = "STOCK.PERIOD_SALES";
          }
        }

        /*
        **  SUM(
        **  STOCK.COST_BF     * (Criteria.TRAN_PERIOD_FROM  = 0)        ? 1 : 0 + 
        *  STOCK.COST_MTH1   * (Criteria.TRAN_PERIOD_FROM  <= 1  and Criteria.TRAN_PERIOD_TO >= 1)   ? 1 : 0 + 
        *  STOCK.COST_MTH2   * (Criteria.TRAN_PERIOD_FROM  <= 2  and Criteria.TRAN_PERIOD_TO >= 2)   ? 1 : 0 + 
        *  STOCK.COST_MTH3   * (Criteria.TRAN_PERIOD_FROM  <= 3  and Criteria.TRAN_PERIOD_TO >= 3)   ? 1 : 0 + 
        *  STOCK.COST_MTH4   * (Criteria.TRAN_PERIOD_FROM  <= 4  and Criteria.TRAN_PERIOD_TO >= 4)   ? 1 : 0 + 
        *  STOCK.COST_MTH5   * (Criteria.TRAN_PERIOD_FROM  <= 5  and Criteria.TRAN_PERIOD_TO >= 5)   ? 1 : 0 + 
        *  STOCK.COST_MTH6   * (Criteria.TRAN_PERIOD_FROM  <= 6  and Criteria.TRAN_PERIOD_TO >= 6)   ? 1 : 0 + 
        *  STOCK.COST_MTH7   * (Criteria.TRAN_PERIOD_FROM  <= 7  and Criteria.TRAN_PERIOD_TO >= 7)   ? 1 : 0 + 
        *  STOCK.COST_MTH8   * (Criteria.TRAN_PERIOD_FROM  <= 8  and Criteria.TRAN_PERIOD_TO >= 8)   ? 1 : 0 + 
        *  STOCK.COST_MTH9   * (Criteria.TRAN_PERIOD_FROM  <= 9  and Criteria.TRAN_PERIOD_TO >= 9)   ? 1 : 0 + 
        *  STOCK.COST_MTH10  * (Criteria.TRAN_PERIOD_FROM  <= 10 and Criteria.TRAN_PERIOD_TO >= 10)  ? 1 : 0 + 
        *  STOCK.COST_MTH11  * (Criteria.TRAN_PERIOD_FROM  <= 11 and Criteria.TRAN_PERIOD_TO >= 11)  ? 1 : 0 + 
        *  STOCK.COST_MTH12  * (Criteria.TRAN_PERIOD_FROM  <= 12 and Criteria.TRAN_PERIOD_TO >= 12)  ? 1 : 0 + 
        *  STOCK.COST_FUTURE * (Criteria.TRAN_PERIOD_TO    =  13)  ? 1 : 0
        */
        if (expression == "STOCK.PERIOD_COST")
        {
          // Cost counterpart of PERIOD_SALES, with identical period weighting and the same rename
          // rule below.
          ReplaceExpression(ref expression, "STOCK.PERIOD_COST", "STOCK.COST_BF     * ((CRITERIA.TRAN_PERIOD_FROM  = 0                                  )  ? 1.0 : 0.0) + STOCK.COST_MTH1   * ((CRITERIA.TRAN_PERIOD_FROM <= 1  and CRITERIA.TRAN_PERIOD_TO >= 1)  ? 1.0 : 0.0) + STOCK.COST_MTH2   * ((CRITERIA.TRAN_PERIOD_FROM <= 2  and CRITERIA.TRAN_PERIOD_TO >= 2)  ? 1.0 : 0.0) + STOCK.COST_MTH3   * ((CRITERIA.TRAN_PERIOD_FROM <= 3  and CRITERIA.TRAN_PERIOD_TO >= 3)  ? 1.0 : 0.0) + STOCK.COST_MTH4   * ((CRITERIA.TRAN_PERIOD_FROM <= 4  and CRITERIA.TRAN_PERIOD_TO >= 4)  ? 1.0 : 0.0) + STOCK.COST_MTH5   * ((CRITERIA.TRAN_PERIOD_FROM <= 5  and CRITERIA.TRAN_PERIOD_TO >= 5)  ? 1.0 : 0.0) + STOCK.COST_MTH6   * ((CRITERIA.TRAN_PERIOD_FROM <= 6  and CRITERIA.TRAN_PERIOD_TO >= 6)  ? 1.0 : 0.0) + STOCK.COST_MTH7   * ((CRITERIA.TRAN_PERIOD_FROM <= 7  and CRITERIA.TRAN_PERIOD_TO >= 7)  ? 1.0 : 0.0) + STOCK.COST_MTH8   * ((CRITERIA.TRAN_PERIOD_FROM <= 8  and CRITERIA.TRAN_PERIOD_TO >= 8)  ? 1.0 : 0.0) + STOCK.COST_MTH9   * ((CRITERIA.TRAN_PERIOD_FROM <= 9  and CRITERIA.TRAN_PERIOD_TO >= 9)  ? 1.0 : 0.0) + STOCK.COST_MTH10  * ((CRITERIA.TRAN_PERIOD_FROM <= 10 and CRITERIA.TRAN_PERIOD_TO >= 10) ? 1.0 : 0.0) + STOCK.COST_MTH11  * ((CRITERIA.TRAN_PERIOD_FROM <= 11 and CRITERIA.TRAN_PERIOD_TO >= 11) ? 1.0 : 0.0) + STOCK.COST_MTH12  * ((CRITERIA.TRAN_PERIOD_FROM <= 12 and CRITERIA.TRAN_PERIOD_TO >= 12) ? 1.0 : 0.0) + STOCK.COST_FUTURE * ((                                    CRITERIA.TRAN_PERIOD_TO  = 13) ? 1.0 : 0.0)   ");
          if (oExpression != null && oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function == EngineModel.VariableFunction.None )
          {
            ((IElement)oExpression).Name = "STOCK.PERIOD_COST";
          }
        }

        /*
        **  100 * (STOCK.PERIOD_SALES  STOCK.PERIOD_COST) / STOCK.PERIOD_SALES
        */
        if (expression == "STOCK.PERIOD_PROFIT_MARGIN")
        {
          // The two period tokens in the output are rewritten only on an exact match, so inside
          // this formula they remain as names.
          ReplaceExpression(ref expression, "STOCK.PERIOD_PROFIT_MARGIN", "100.0 * (STOCK.PERIOD_SALES - STOCK.PERIOD_COST) / STOCK.PERIOD_SALES");
          ((IElement)oExpression).Name = "STOCK.PERIOD_PROFIT_MARGIN";
        }

        /*
        **  SUM(
        **  STOCK.SALES_BF     * (Criteria.TRAN_PERIOD_FROM  = 0)        ? 1 : 0 + 
        *  STOCK.SALES_MTH1   * (Criteria.TRAN_PERIOD_FROM  <= 1  and Criteria.TRAN_PERIOD_TO >= 1)   ? 1 : 0 + 
        *  STOCK.SALES_MTH2   * (Criteria.TRAN_PERIOD_FROM  <= 2  and Criteria.TRAN_PERIOD_TO >= 2)   ? 1 : 0 + 
        * .....
        *  STOCK.SALES_MTH12  * (Criteria.TRAN_PERIOD_FROM  <= 12 and Criteria.TRAN_PERIOD_TO >= 12)  ? 1 : 0 + 
        *  STOCK.SALES_FUTURE * (Criteria.TRAN_PERIOD_TO    =  13)                                   ? 1 : 0
        * ) 
        *  -
        * (
        *  STOCK.COST_BF    * (Criteria.TRAN_PERIOD_FROM  = 0)        ? 1 : 0 + 
        *  STOCK.COST_MTH1   * (Criteria.TRAN_PERIOD_FROM  <= 1  and Criteria.TRAN_PERIOD_TO >= 1)   ? 1 : 0 + 
        *  STOCK.COST_MTH2   * (Criteria.TRAN_PERIOD_FROM  <= 2  and Criteria.TRAN_PERIOD_TO >= 2)   ? 1 : 0 + 
        * .....
        *  STOCK.COST_MTH12  * (Criteria.TRAN_PERIOD_FROM  <= 12 and Criteria.TRAN_PERIOD_TO >= 12)  ? 1 : 0 + 
        *  STOCK.COST_FUTURE * (Criteria.TRAN_PERIOD_TO    =  13)                                   ? 1 : 0
        *)
        */
        ReplaceExpression(ref expression, "STOCK.PERIOD_PROFIT", "STOCK.SALES_BF     * ((CRITERIA.TRAN_PERIOD_FROM  = 0                                  )  ? 1.0 : 0.0) + STOCK.SALES_MTH1   * ((CRITERIA.TRAN_PERIOD_FROM <= 1  and CRITERIA.TRAN_PERIOD_TO >= 1)  ? 1.0 : 0.0) + STOCK.SALES_MTH2   * ((CRITERIA.TRAN_PERIOD_FROM <= 2  and CRITERIA.TRAN_PERIOD_TO >= 2)  ? 1.0 : 0.0) + STOCK.SALES_MTH3   * ((CRITERIA.TRAN_PERIOD_FROM <= 3  and CRITERIA.TRAN_PERIOD_TO >= 3)  ? 1.0 : 0.0) + STOCK.SALES_MTH4   * ((CRITERIA.TRAN_PERIOD_FROM <= 4  and CRITERIA.TRAN_PERIOD_TO >= 4)  ? 1.0 : 0.0) + STOCK.SALES_MTH5   * ((CRITERIA.TRAN_PERIOD_FROM <= 5  and CRITERIA.TRAN_PERIOD_TO >= 5)  ? 1.0 : 0.0) + STOCK.SALES_MTH6   * ((CRITERIA.TRAN_PERIOD_FROM <= 6  and CRITERIA.TRAN_PERIOD_TO >= 6)  ? 1.0 : 0.0) + STOCK.SALES_MTH7   * ((CRITERIA.TRAN_PERIOD_FROM <= 7  and CRITERIA.TRAN_PERIOD_TO >= 7)  ? 1.0 : 0.0) + STOCK.SALES_MTH8   * ((CRITERIA.TRAN_PERIOD_FROM <= 8  and CRITERIA.TRAN_PERIOD_TO >= 8)  ? 1.0 : 0.0) + STOCK.SALES_MTH9   * ((CRITERIA.TRAN_PERIOD_FROM <= 9  and CRITERIA.TRAN_PERIOD_TO >= 9)  ? 1.0 : 0.0) + STOCK.SALES_MTH10  * ((CRITERIA.TRAN_PERIOD_FROM <= 10 and CRITERIA.TRAN_PERIOD_TO >= 10) ? 1.0 : 0.0) + STOCK.SALES_MTH11  * ((CRITERIA.TRAN_PERIOD_FROM <= 11 and CRITERIA.TRAN_PERIOD_TO >= 11) ? 1.0 : 0.0) + STOCK.SALES_MTH12  * ((CRITERIA.TRAN_PERIOD_FROM <= 12 and CRITERIA.TRAN_PERIOD_TO >= 12) ? 1.0 : 0.0) + STOCK.SALES_FUTURE * ((                                    CRITERIA.TRAN_PERIOD_TO  = 13) ? 1.0 : 0.0)    - (STOCK.COST_BF    * ((CRITERIA.TRAN_PERIOD_FROM  = 0                                  )  ? 1.0 : 0.0) + STOCK.COST_MTH1   * ((CRITERIA.TRAN_PERIOD_FROM <= 1  and CRITERIA.TRAN_PERIOD_TO >= 1)  ? 1.0 : 0.0) + STOCK.COST_MTH2   * ((CRITERIA.TRAN_PERIOD_FROM <= 2  and CRITERIA.TRAN_PERIOD_TO >= 2)  ? 1.0 : 0.0) + STOCK.COST_MTH3   * ((CRITERIA.TRAN_PERIOD_FROM <= 3  and CRITERIA.TRAN_PERIOD_TO >= 3)  ? 1.0 : 0.0) + STOCK.COST_MTH4   * ((CRITERIA.TRAN_PERIOD_FROM <= 4  and CRITERIA.TRAN_PERIOD_TO >= 4)  ? 1.0 : 0.0) + STOCK.COST_MTH5   * ((CRITERIA.TRAN_PERIOD_FROM <= 5  and CRITERIA.TRAN_PERIOD_TO >= 5)  ? 1.0 : 0.0) + STOCK.COST_MTH6   * ((CRITERIA.TRAN_PERIOD_FROM <= 6  and CRITERIA.TRAN_PERIOD_TO >= 6)  ? 1.0 : 0.0) + STOCK.COST_MTH7   * ((CRITERIA.TRAN_PERIOD_FROM <= 7  and CRITERIA.TRAN_PERIOD_TO >= 7)  ? 1.0 : 0.0) + STOCK.COST_MTH8   * ((CRITERIA.TRAN_PERIOD_FROM <= 8  and CRITERIA.TRAN_PERIOD_TO >= 8)  ? 1.0 : 0.0) + STOCK.COST_MTH9   * ((CRITERIA.TRAN_PERIOD_FROM <= 9  and CRITERIA.TRAN_PERIOD_TO >= 9)  ? 1.0 : 0.0) + STOCK.COST_MTH10  * ((CRITERIA.TRAN_PERIOD_FROM <= 10 and CRITERIA.TRAN_PERIOD_TO >= 10) ? 1.0 : 0.0) + STOCK.COST_MTH11  * ((CRITERIA.TRAN_PERIOD_FROM <= 11 and CRITERIA.TRAN_PERIOD_TO >= 11) ? 1.0 : 0.0) + STOCK.COST_MTH12  * ((CRITERIA.TRAN_PERIOD_FROM <= 12 and CRITERIA.TRAN_PERIOD_TO >= 12) ? 1.0 : 0.0) + STOCK.COST_FUTURE * ((                                    CRITERIA.TRAN_PERIOD_TO  = 13) ? 1.0 : 0.0))   ");
        /*
        **  # STOCK.QTY_IN_STOCK + STOCK.QTY_ON_ORDER - STOCK.QTY_ALLOCATED
        **    STOCK.QTY_IN_STOCK + STOCK.QTY_ON_ORDER - STOCK.QTY_ALLOCATED
        */
        ReplaceExpression(ref expression, "STOCK.QTY_FREE_ON_ORDER", " STOCK.QTY_IN_STOCK + STOCK.QTY_ON_ORDER - STOCK.QTY_ALLOCATED ");


        /*
        **  # ORDER_ITEM.QTY_REORDER_LEVEL - (STOCK.QTY_IN_STOCK + STOCK.QTY_ON_ORDER - STOCK.QTY_ALLOCATED)
        **    STOCK.QTY_REORDER_LEVEL - (STOCK.QTY_IN_STOCK + STOCK.QTY_ON_ORDER - STOCK.QTY_ALLOCATED)
        */
        ReplaceExpression(ref expression, "STOCK.QTY_SHORT", " STOCK.QTY_REORDER_LEVEL - (STOCK.QTY_IN_STOCK + STOCK.QTY_ON_ORDER - STOCK.QTY_ALLOCATED) ");

        /*
        **  # Max(ORDER_ITEM.QTY_REORDER_LEVEL - (STOCK.QTY_IN_STOCK + STOCK.QTY_ON_ORDER - STOCK.QTY_ALLOCATED), STOCK.QTY_REORDER)                                                                                                                    
        **    Max(STOCK.QTY_REORDER_LEVEL - (STOCK.QTY_IN_STOCK + STOCK.QTY_ON_ORDER - STOCK.QTY_ALLOCATED), STOCK.QTY_REORDER)
        */
        ReplaceExpression(ref expression, "STOCK.QTY_TO_ORDER", " Max(STOCK.QTY_REORDER_LEVEL - (STOCK.QTY_IN_STOCK + STOCK.QTY_ON_ORDER - STOCK.QTY_ALLOCATED), STOCK.QTY_REORDER) ");

        // STOCK_CUST_PRICE

        /*
        ** # (CUSTOMER_SPECIAL_PRICE.TYPE = "S") ? (STOCK.SALES_PRICE * (1 + (CUSTOMER_SPECIAL_PRICE.CALC_VALUE/100))) : NULL
        **      (CUSTOMER_SPECIAL_PRICE.TYPE<>NULL && CUSTOMER_SPECIAL_PRICE.TYPE="S") ? CalculatePrice ( {0}.CALC_METHOD, {0}.CALC_VALUE,  CURRENCY.RATE,  STOCK.LAST_PURCHASE_PRICE,STOCK.SALES_PRICE,  false,  0.0,  COMPANY.UNIT_DECIMAL_PLACE, {3}{4}{5}{6}) : NULL 
        ** 
        */
        ReplaceExpression(ref expression, "STOCK_CUST_PRICE.SPECIAL_PRICE", "(CUSTOMER_SPECIAL_PRICE.TYPE<>NULL && CUSTOMER_SPECIAL_PRICE.TYPE=\"S\") ? " + GetPriceExpression("", "CUSTOMER_SPECIAL_PRICE", "CURRENCY", "CUSTOMER_SPECIAL_PRICE_STOCK") + " : NULL ");
        /*
        ** # (CUSTOMER_PRICE.TYPE = "P") ? (CustomerListPrice(STOCK.LAST_PURCHASE_PRICE,STOCK.SALES_PRICE, PRICE_LIST.CALC_METHOD,  PRICE_LIST.CALC_VALUE, PRICE_LIST.HAS_STATIC_PRICES,  0, True, 2, (PRICE_LIST.CURRENCY = SALES_LEDGER.CURRENCY), (PRICE_LIST_CURRENCY.RATE)) ) : NULL
        **      (CUSTOMER_PRICE.TYPE<>NULL && CUSTOMER_PRICE.TYPE="P") ?   CalculateCustomerListPrice(
        **   PRICE_LIST.CALC_METHOD,
        **   PRICE_LIST.CALC_VALUE,
        **   PRICE_LIST_CURRENCY.RATE,
        **   STOCK.LAST_PURCHASE_PRICE,
        **   STOCK.SALES_PRICE,
        **   PRICE_LIST.HAS_STATIC_PRICES,
        **   2,
        **   PRICE_LIST.CURRENCY == SALES_LEDGER.CURRENCY
        ** )  : NULL
        */
        ReplaceExpression(ref expression, "STOCK_CUST_PRICE.GROUP_PRICE", "(CUSTOMER_PRICE.TYPE<>NULL && CUSTOMER_PRICE.TYPE=\"P\") ?   CalculateCustomerListPrice(  PRICE_LIST.CALC_METHOD,  PRICE_LIST.CALC_VALUE,  PRICE_LIST_CURRENCY.RATE,  STOCK.LAST_PURCHASE_PRICE,  STOCK.SALES_PRICE,  PRICE_LIST.HAS_STATIC_PRICES,  2, PRICE_LIST.CURRENCY == SALES_LEDGER.CURRENCY )  : NULL");

        /*
        ** # SPECIAL_PRICE = NULL ? GROUP_PRICE = NULL ? exchg(STOCK.SALES_PRICE, CURRENCY.RATE, 2) : GROUP_PRICE : SPECIAL_PRICE
        **      SPECIAL_PRICE<>NULL ? SPECIAL_PRICE : GROUP_PRICE<>NULL ? GROUP_PRICE : RoundDP(BaseToForeign(CURRENCY.RATE, STOCK.SALES_PRICE), 2)
        */
        ReplaceExpression(ref expression, "STOCK_CUST_PRICE.CUSTOMER_PRICE", "SPECIAL_PRICE<>NULL ? SPECIAL_PRICE : GROUP_PRICE<>NULL ? GROUP_PRICE : RoundDP (BaseToForeign (CURRENCY.RATE, STOCK.SALES_PRICE), 2)");

        /*
        ** # SPECIAL_PRICE = NULL ? GROUP_PRICE = NULL ? "" : "P" : “S” 
        **   SPECIAL_PRICE<>NULL ? "S" : GROUP_PRICE<>NULL ? "P" :  ""
        */
        ReplaceExpression(ref expression, "STOCK_CUST_PRICE.PRICE_TYPE", "SPECIAL_PRICE<>NULL ? \"S\" : GROUP_PRICE<>NULL ? \"P\" :  \"\"");

        /*
        ** # STOCK.STOCK_CODE
        **   STOCK.STOCK_CODE
        */
        ReplaceExpression(ref expression, "STOCK_CUST_PRICE.STOCK_CODE", "STOCK.STOCK_CODE");

        /*
        ** TAX_CODE.TAX_CODE_IN_BOX
        ** AUDIT_VAT.VAT_BOX == 0 ? TRUE : // Other
        ** AUDIT_VAT.VAT_BOX == 1 ? AUDIT_VAT.EURO_SALES == 0 && AUDIT_VAT.EURO_PURCHASE == 0 : // Sales-Value-Received
        ** AUDIT_VAT.VAT_BOX == 2 ? AUDIT_VAT.EURO_PURCHASE != 0 && AUDIT_VAT.RELATED_RATE != 0 : // Purchases-Flagged
        ** AUDIT_VAT.VAT_BOX == 3 ? false : // VAT Owed
        ** AUDIT_VAT.VAT_BOX == 4 ?  AUDIT_VAT.EURO_SALE == 0 && (AUDIT_VAT.EURO_PURCHASE != 0 && AUDIT_VAT.RELATED_RATE != 0) :   // Reclaimed on Purchases
        ** AUDIT_VAT.VAT_BOX == 5 ? false : // Non-Box    // N = None
        ** AUDIT_VAT.VAT_BOX == 6 ? AUDIT_VAT.EURO_PURCHASE == 0 : // Purchases-Value-Paid
        ** AUDIT_VAT.VAT_BOX == 7 ? AUDIT_VAT.EURO_SALE == 0 : // Sales-exclusive // E
        ** AUDIT_VAT.VAT_BOX == 8 ? AUDIT_VAT.EURO_SALE != 0 : // Sales-Inclusive // I
        ** AUDIT_VAT.EURO_PURCHASE != 0 // purchases-exclusive // Z
        */
        if (expression.Contains("TAX_CODE.TAX_CODE_IN_BOX"))
            expression = expression.Replace("TAX_CODE.TAX_CODE_IN_BOX"," (AUDIT_VAT.VAT_BOX == 0.0) ?   (TRUE) :   (AUDIT_VAT.VAT_BOX == 1) ?    (AUDIT_VAT.EURO_SALES == 0 && AUDIT_VAT.EURO_PURCHASE == 0.0) :    (AUDIT_VAT.VAT_BOX == 2) ?     (AUDIT_VAT.EURO_PURCHASE != 0 && AUDIT_VAT.RELATED_RATE != 0.0) :     (AUDIT_VAT.VAT_BOX == 3) ?      (FALSE) :      (AUDIT_VAT.VAT_BOX == 4) ?       (AUDIT_VAT.EURO_SALE == 0 && (AUDIT_VAT.EURO_PURCHASE != 0 && AUDIT_VAT.RELATED_RATE != 0.0)) :       (AUDIT_VAT.VAT_BOX == 5) ?        (FALSE) :        (AUDIT_VAT.VAT_BOX == 6) ?         (AUDIT_VAT.EURO_PURCHASE == 0.0) :         (AUDIT_VAT.VAT_BOX == 7) ?          (AUDIT_VAT.EURO_SALE == 0.0) :          (AUDIT_VAT.VAT_BOX == 8) ?           (AUDIT_VAT.EURO_SALE != 0.0) :           (AUDIT_VAT.EURO_PURCHASE != 0.0)");
        /*
        **  PROJECT_RESOURCE.REFERENCE == null OR PROJECT_RESOURCE.REFERENCE <> ""
        */
        if( expression.Contains("PROJECT_RESOURCE.REFERENCE <> \"\""))
          expression = expression.Replace("PROJECT_RESOURCE.REFERENCE <> \"\"","(PROJECT_RESOURCE.REFERENCE <>  \"\" or PROJECT_RESOURCE.REFERENCE == null)");
      } while (_iChangeCount > 0);

      // The TAX_CODE and PROJECT_RESOURCE rewrites above do not raise the change count, so on
      // their own they never cause another pass. The PROJECT_RESOURCE output has two spaces before
      // the quotes, so its search text no longer occurs on a later pass and the condition is
      // wrapped only once.
      return expression;
    }
    #endregion


    #region ExpandExpressionReferences
    /// <summary>
    /// No element is passed on, so ConvertExpressionInternal receives null and the result is the
    /// inlined text without legacy-name rewriting. FinalizeConversion uses this overload for
    /// section filters, the report filter and the sorts.
    /// </summary>
    private string ExpandExpressionReferences(string expression, IReportElements elements, IReport report)
    {
      return ExpandExpressionReferences(expression, null, elements, report);
    }

    /// <summary>
    /// Replaces each reference to a named expression element with that element's formula in
    /// brackets. It then passes the result, together with oExpression, to ConvertExpressionInternal
    /// for the legacy-name rules.
    /// </summary>
    private string ExpandExpressionReferences(string expression, IExpression oExpression, IReportElements elements, IReport report)
    {
      System.Text.RegularExpressions.Regex oRegex;
      String strEscapedName;
      foreach (IReportElement oExpr in elements)
      {
        // A null or empty input expression skips every element, as does an element that is unnamed
        // or not an IExpression.
        if (oExpr is IExpression &&
            !String.IsNullOrEmpty(oExpr.Name) &&
            !String.IsNullOrEmpty(expression))
        {
          EngineModel.Variable variable = oExpr as EngineModel.Variable;
          // Variables with Function None and Sign AsIs are never inlined, so references to them
          // stay as names. For type 12, nothing at all is inlined into a Variable that has an
          // aggregate function.
          if (variable != null && variable.Function == EngineModel.VariableFunction.None && variable.Sign == EngineModel.VariableSign.AsIs)
            continue;
          else if (report.QueryAttributes.Contains("Type") && Convert.ToInt32(report.QueryAttributes["Type"].Value) == 12 &&
                  oExpression is EngineModel.Variable && ((EngineModel.Variable)oExpression).Function != EngineModel.VariableFunction.None)
            continue;

          // The element searched for is the one whose name equals the whole expression being
          // expanded. The candidate is skipped when that element is a Variable with a different
          // parent from the expanded element and the candidate has SignAfterGroup set.
          if( expression != null && variable != null )
          {
            IElement oReferencedExpression = Element.FindElementByName(report, expression);
            EngineModel.Variable refVariable = oReferencedExpression as EngineModel.Variable;
            if (refVariable != null && oReferencedExpression != null && oReferencedExpression.Parent != ((IElement)oExpression).Parent &&
                variable.SignAfterGroup)
              continue;
          }

          // Anchor string to avoid matching longer expression keywords
          strEscapedName = System.Text.RegularExpressions.Regex.Escape(oExpr.Name);
          // Bracket the supplying expression to enable correct formula evaluation
          String supplierExpression = String.Format("({0})", ((IExpression)oExpr).Expression);
          // The name must be preceded by the start of the text or by a character other than a
          // letter, '.' or '(', and followed by the end or by a character other than a letter or
          // ')'. With an element Total whose formula is A + B, "Total * 2" becomes "(A + B) * 2".
          // "X.Total" and "Sum(Total)" are left alone, and case is ignored.
          oRegex = new System.Text.RegularExpressions.Regex(String.Format(
            "([^A-Za-z.(]|^){0}([^A-Za-z)]|$)", strEscapedName),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
          // The matches walked here come from the text as it stood before the first replacement.
          // Each turn of the loop runs Replace over the current text.
          for (System.Text.RegularExpressions.Match oMatch = oRegex.Match(expression);
               oMatch.Success;
               oMatch = oMatch.NextMatch())
          {            
            // Groups 1 and 2 hold the neighbouring characters consumed by the pattern. They are
            // written back around the bracketed formula so the surrounding operators and spaces
            // survive.
            expression = oRegex.Replace(expression, m => m.Groups[1].Value + supplierExpression + m.Groups[2].Value);
          }
        }
      }
      // The legacy-name rewrite runs once, after every element, so it is not lost when every
      // element was skipped or the collection is empty.
      return expression == null ? null : ConvertExpressionInternal(expression, oExpression, null);
    }

    /// <summary>
    /// Transforms a filter expression.
    /// </summary>
    /// <param name="FilterExpression"></param>
    /// <returns></returns>
    private string TransformFilter(string FilterExpression)
    {
      // A literal, case-sensitive text match rather than a regex. For example, NAME LIKE _%
      // becomes NAME  <> "" with two spaces, the second coming from the replacement text.
      return FilterExpression.Replace("LIKE _%", " <> \"\"");
    }
    #endregion

    #region ContainsToken
    /// <summary>
    /// Determines whether a token exists in a source expression.
    /// </summary>
    /// <param name="Token">Token to check for.</param>
    /// <param name="expression">Expression that possibly contains the Token.</param>
    /// <returns>True if the token exists in the source.</returns>
    private bool ContainsToken(String Token, String expression)
    {
      // A whole-expression match counts even though no character follows the token. This is the
      // only way a token at the very end of the text is found.
      if (Token == expression)
        return true;

      // The token is used as a pattern without escaping, so each dot in it matches any character.
      // A match must be followed by a space, ')', ',', '*', or a character in the range '+' to
      // '/', which covers + , - . /. "AUDIT_VAT.BOX_1 + 1" matches, while "AUDIT_VAT.BOX_10" and
      // "1 + AUDIT_VAT.BOX_1", with the token last, do not.
      Regex regex = new Regex(Token + "[ ),+-/*]");
      Match match = regex.Match(expression);

      return match.Success;
    }
    #endregion

    #region ReplaceExpression
    /// <summary>
    /// Replaces an expression text with another if the expression
    /// contains a token.
    /// </summary>
    /// <param name="expression">Expression to adjust.</param>
    /// <param name="from">Text to replace.</param>
    /// <param name="to">Text to replace with.</param>
    private void ReplaceExpression(ref string expression, string from, string to)
    {
      // Once any one occurrence passes ContainsToken, String.Replace rewrites every literal
      // occurrence of the text.
      if (ContainsToken(from, expression))
      {
        // Counting the change makes ConvertExpressionInternal run another pass, which is how rules
        // that emit other tokens get resolved.
        _iChangeCount++;
        expression = expression.Replace(from, to);
      }
    }
    #endregion

    #region ReplaceExpressionDP
    /// <summary>
    /// Replaces an expression text with another if the expression
    /// contains a token.
    /// </summary>
    /// <param name="expression">Expression to adjust.</param>
    /// <param name="from">Text to replace.</param>
    /// <param name="to">Text to replace with.</param>
    private void ReplaceExpressionDP(int iDP, ref string expression, string from, string to)
    {
      // Same test and replace as ReplaceExpression, plus a decimal-place cap on the current
      // element whenever something was replaced.
      if (ContainsToken(from, expression))
      {
        _iChangeCount++;
        expression = expression.Replace(from, to);

        // The element must implement IFormattedElement, or the cast throws InvalidCastException.
        // ConvertExpressionInternal sets the field before any rule runs, so this is the element
        // being converted.
        if (_oExpression != null)
        {
          Sage.Reporting.Engine.Model.ValueNumericFormatProvider numProv = (((IFormattedElement)_oExpression).DataStyle.NumericFormatProvider as Sage.Reporting.Engine.Model.ValueNumericFormatProvider);
          // Only a ValueNumericFormatProvider receives the cap, and every call in this class
          // passes 2.
          if (numProv != null)
            numProv.MaxDecimalPlaces = iDP;
        }
      }
    }
    #endregion

    #region Report-Type-Specific Conversion
    /// <summary>
    /// Reports may have type-specific filter criteria stored in their
    /// FilterExpressions property. The FilterExpression is used in the
    /// migration, so we need to re-integrate them back into the main
    /// FilterExpression.
    /// </summary>
    /// <param name="report">The report to modify.</param>
    private void AddReportTypeSpecificFilter(IReport report)
    {
      // A report without a Type attribute gets no extra filter.
      if (report.QueryAttributes.Contains("Type"))
      {
        // The value is compared as text after ToString, not as a number.
        string strReportType = report.QueryAttributes["Type"].Value.ToString();
        string strTypeFilter = string.Empty;

        if (strReportType == "112") // Customer / Supplier Price List
        {
          strTypeFilter = "PRICE.TYPE=PRICE_LIST.TYPE";
        }
        else if (strReportType == "113") // Sell Price List
        {
          strTypeFilter = "PRICE_LIST.TYPE=PRICE.TYPE";
        }

        // Any type other than the two listed leaves strTypeFilter empty and the report filter
        // unchanged.
        if (!string.IsNullOrEmpty(strTypeFilter))
        {
          if (string.IsNullOrEmpty(report.FilterExpression))
          {
            // With no existing filter, the type condition becomes the whole filter, without
            // brackets.
            report.FilterExpression = strTypeFilter;
          }
          else
          {
            // Worked example: filter A = 1 on type 112 becomes (A = 1) AND
            // PRICE.TYPE=PRICE_LIST.TYPE. The brackets keep an OR inside the old filter from
            // binding to the added condition.
            report.FilterExpression = "("+report.FilterExpression+") AND "+strTypeFilter;
          }
        }
      }
    }
    #endregion

    #region PriceExpressions
    /// <summary>
    /// Builds a sage expressions price expression.
    /// </summary>
    /// <param name="strPriceListTable">Name of the price list table in the expression. Can be blank.</param>
    /// <param name="strPriceTable">Name of the price table in the expression</param>
    /// <param name="strCurrencyTable">Name of the currency table in the expression.</param>
    /// <param name="strStockTable">Name of the stock table in the expression.</param>
    /// <returns>A price expression.</returns>
    private string GetPriceExpression(string strPriceListTable, string strPriceTable, string strCurrencyTable, string strStockTable)
    {
      // Defaults used when no price-list table is named: the static-price flag becomes the literal
      // false and the stored price 0.0.
      string strHasStaticPrices = "false";
      string strStoredPrice = "0.0";


      if (!string.IsNullOrEmpty(strPriceListTable))
      {
        // With a price-list table, both come from columns: the flag from the price-list table and
        // the stored price from the price table.
        strHasStaticPrices = strPriceListTable +".HAS_STATIC_PRICES";
        strStoredPrice = strPriceTable + ".STORED_PRICE";
      }

      // Placeholders: {0} is the price table, {1} the currency table, {2} the stock table, {3} the
      // static flag and {4} the stored price. The rounder call is concatenated in before
      // string.Format runs, so it must contain no braces; CreateRounder's output has none unless
      // the table name does.
      string strReturn = @"  CalculatePrice (
     {0}.CALC_METHOD,
     {0}.CALC_VALUE,
     {1}.RATE,
     {2}.LAST_PURCHASE_PRICE,
     {2}.SALES_PRICE,
     {3},
     {4},
     COMPANY.UNIT_DECIMAL_PLACE,
     " + CreateRounder(strPriceTable) + @"
  )";
      // Example: ("", "PRICE", "SALES_LEDGER_CURRENCY", "STOCK") yields CalculatePrice over
      // PRICE.CALC_METHOD, PRICE.CALC_VALUE, SALES_LEDGER_CURRENCY.RATE,
      // STOCK.LAST_PURCHASE_PRICE, STOCK.SALES_PRICE, false, 0.0, COMPANY.UNIT_DECIMAL_PLACE and a
      // CreateRounder over PRICE's rounder columns. The line breaks of the verbatim template stay
      // in the text.
      return string.Format(strReturn, strPriceTable, strCurrencyTable, strStockTable, strHasStaticPrices, strStoredPrice);
    }

    /// <summary>
    /// Builds a CalculateCustomerListPrice call in which only the price table ({0}) and stock table
    /// ({1}) vary. The currency rate, the price-list columns and the currency comparison use fixed
    /// names.
    /// </summary>
    private string GetCustomerPriceExpression(string strPriceTable, string strStockTable)
    {
      string strReturn = @"CalculateCustomerListPrice(
   {0}.CALC_METHOD,
   {0}.CALC_VALUE,
   CURRENCY.RATE,
   {1}.LAST_PURCHASE_PRICE,
   {1}.SALES_PRICE,
   PRICE_LIST.HAS_STATIC_PRICES,
   PRICE_LIST.FIXED_PRICE,
   COMPANY.UNIT_DECIMAL_PLACE,
   PRICE_LIST.CURRENCY == SALES_LEDGER.CURRENCY,
" + CreateRounder(strPriceTable) + @"
)"; 

      // The rounder call is again concatenated in before formatting, so the same no-braces rule
      // applies as in GetPriceExpression.
      return string.Format(strReturn, strPriceTable, strStockTable); 
    }

    private string CreateRounder(string strPriceTable)
    {
      // The table name is put before each of the four ROUNDER_ columns. For example, "PRICE" gives
      // CreateRounder(PRICE.ROUNDER_METHOD,PRICE.ROUNDER_DIRECTION,PRICE.ROUNDER_MULTIPLE_OF,PRICE.ROUNDER_ADJUSTMENT).
      return string.Format("CreateRounder({0}.ROUNDER_METHOD,{0}.ROUNDER_DIRECTION,{0}.ROUNDER_MULTIPLE_OF,{0}.ROUNDER_ADJUSTMENT)", strPriceTable);
    }
    #endregion

    #endregion      

    #endregion
  }
}
