// Stand-in for the reporting host's report model: the designer's elements, the report interfaces
// and the engine's report, pages, sections, variables, textboxes and criteria. Only what the
// converter plug-in and the batch converter use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Sage.Reporting.Model;

namespace Sage.Designer.Model
{
    public interface IElement
    {
        string Name { get; set; }
        IElement Parent { get; set; }
        IEnumerable Children { get; }
    }

    public class Element : IElement
    {
        public string Name { get; set; }
        public IElement Parent { get; set; }
        public virtual IEnumerable Children { get { return new object[0]; } }

        /// <summary>The first element under root, depth first, whose name is the given one; null if none.</summary>
        public static IElement FindElementByName(IElement root, string name)
        {
            foreach (object child in root.Children)
            {
                IElement element = child as IElement;
                if (element == null)
                    continue;
                if (element.Name == name)
                    return element;
                IElement found = FindElementByName(element, name);
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    /// <summary>A list whose items get the owner as their parent when they are added.</summary>
    public class ElementCollection<T> : Collection<T> where T : class
    {
        readonly IElement _owner;

        public ElementCollection(IElement owner) { _owner = owner; }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            IElement element = item as IElement;
            if (element != null)
                element.Parent = _owner;
        }
    }
}

namespace Sage.Reporting.Model
{
    using Sage.Designer.Model;

    public enum ReportType { DataGrid, FreeForm, Letter, Label, Template, Form }

    [Flags]
    public enum ReportFlags { None = 0, IsConvert = 1 }

    public enum SectionType { ReportHeader, PageHeader, GroupHeader, Detail, GroupFooter, PageFooter, ReportFooter }

    public interface IReportElement : IElement { }

    public interface IExpression : IReportElement
    {
        string Expression { get; set; }
    }

    public class DataStyle
    {
        public object NumericFormatProvider { get; set; }
    }

    public interface IFormattedElement
    {
        DataStyle DataStyle { get; }
    }

    public interface IReportElements : IList<IReportElement> { }

    public interface ISection : IElement
    {
        SectionType SectionType { get; }
        bool Visible { get; set; }
        /// <summary>The section's height.</summary>
        double Dimension { get; set; }
        string FilterExpression { get; set; }
        IReportElements Elements { get; }
    }

    public interface IGroupHeaderSection : ISection
    {
        string GroupExpression { get; set; }
    }

    public interface IGroupFooterSection : ISection { }

    public interface ISections : IList<ISection> { }

    public interface IPage : IElement
    {
        ISections Sections { get; }
    }

    public interface ICriterion
    {
        string Name { get; set; }
    }

    public interface ISelectCriterion : ICriterion
    {
        string Query { get; set; }
        string DisplayProperty { get; set; }
        string ValueProperty { get; set; }
    }

    public interface ICriteria : IList<ICriterion> { }

    public abstract class Criterion : ICriterion
    {
        public string Name { get; set; }
        /// <summary>The legacy report's lookup type of the criterion; 0 when it has none.</summary>
        public int CriterionType { get; set; }

        public static int GetCriterionType(ICriterion criterion)
        {
            Criterion known = criterion as Criterion;
            return known == null ? 0 : known.CriterionType;
        }
    }

    public class DataGroups
    {
        public string GroupExpression { get; set; }
    }

    public interface IReport : IElement
    {
        ReportType ReportType { get; set; }
        ReportFlags Flags { get; set; }
        string DataSourceName { get; set; }
        Sage.Query.Engine.Attributes QueryAttributes { get; }
        string DataObject { get; set; }
        string FilterExpression { get; set; }
        string Sorts { get; set; }
        DataGroups DataGroups { get; }
        ICriteria Criteria { get; }
        IList<IPage> Pages { get; }
    }
}

namespace Sage.Reporting.Engine
{
    using Sage.Designer.Model;
    using Sage.Reporting.Engine.Model;

    public class Report : Element, IReport
    {
        readonly ElementCollection<IPage> _pages;

        public Report()
        {
            _pages = new ElementCollection<IPage>(this);
            QueryAttributes = new Sage.Query.Engine.Attributes();
            DataGroups = new DataGroups { GroupExpression = "" };
            Criteria = new Criteria();
            FilterExpression = "";
            Sorts = "";
        }

        public ReportType ReportType { get; set; }
        public ReportFlags Flags { get; set; }
        public string DataSourceName { get; set; }
        public Sage.Query.Engine.Attributes QueryAttributes { get; private set; }
        public string DataObject { get; set; }
        public string FilterExpression { get; set; }
        public string Sorts { get; set; }
        public DataGroups DataGroups { get; private set; }
        public ICriteria Criteria { get; private set; }
        public IList<IPage> Pages { get { return _pages; } }
        public override IEnumerable Children { get { return _pages; } }
    }
}

namespace Sage.Reporting.Engine.Model
{
    using Sage.Designer.Model;

    public enum VariableFunction { None, Sum }

    public enum VariableSign { AsIs, Reversed }

    public class ValueNumericFormatProvider
    {
        public int MaxDecimalPlaces { get; set; }
    }

    public class Variable : Element, IExpression, IFormattedElement
    {
        public Variable()
        {
            DataStyle = new DataStyle { NumericFormatProvider = new ValueNumericFormatProvider() };
        }

        public string Expression { get; set; }
        public VariableFunction Function { get; set; }
        public VariableSign Sign { get; set; }
        public bool SignAfterGroup { get; set; }
        public ISection ResetSection { get; set; }
        public ISection EvaluateSection { get; set; }
        public DataStyle DataStyle { get; private set; }
    }

    public class Textbox : Element, IReportElement
    {
        public string ConditionalFormatting { get; set; }
    }

    class ReportElements : ElementCollection<IReportElement>, IReportElements
    {
        public ReportElements(IElement owner) : base(owner) { }
    }

    class Sections : ElementCollection<ISection>, ISections
    {
        public Sections(IElement owner) : base(owner) { }
    }

    class Criteria : Collection<ICriterion>, ICriteria { }

    public class Section : Element, ISection
    {
        readonly ReportElements _elements;

        public Section(SectionType type)
        {
            SectionType = type;
            Visible = true;
            _elements = new ReportElements(this);
        }

        public SectionType SectionType { get; private set; }
        public bool Visible { get; set; }
        public double Dimension { get; set; }
        public string FilterExpression { get; set; }
        public IReportElements Elements { get { return _elements; } }
        public override IEnumerable Children { get { return _elements; } }
    }

    public class GroupHeaderSection : Section, IGroupHeaderSection
    {
        public GroupHeaderSection() : base(SectionType.GroupHeader) { }
        public string GroupExpression { get; set; }
    }

    public class GroupFooterSection : Section, IGroupFooterSection
    {
        public GroupFooterSection() : base(SectionType.GroupFooter) { }
    }

    public class Page : Element, IPage
    {
        readonly Sections _sections;

        public Page() { _sections = new Sections(this); }

        public ISections Sections { get { return _sections; } }
        public override IEnumerable Children { get { return _sections; } }
    }

    public class SelectCriterion : Criterion, ISelectCriterion
    {
        public string Query { get; set; }
        public string DisplayProperty { get; set; }
        public string ValueProperty { get; set; }
    }

    public class IntegerBetweenCriterion : Criterion
    {
        public int DefaultLowValue { get; set; }
        public int DefaultHighValue { get; set; }
    }
}
