// Stand-in for the reporting host's legacy report reader and its report file writer. A legacy
// report here is the stand-in's own plain format: "LEGACYRP", the legacy type byte, a newline,
// then UTF-8 lines "Key=value" with fields separated by '|'.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Sage.Designer.Model;
using Sage.Expressions;
using Sage.Reporting.Engine;
using Sage.Reporting.Engine.Model;
using Sage.Reporting.Model;

namespace Sage.Reporting.Conversion
{
    /// <summary>A plug-in that rewrites a legacy report while the reader converts it.</summary>
    public interface IReportConverter
    {
        string DataSourceName { get; }
        string ConvertExpression(string expression, IExpressionEnvironment env);
        void FinalizeConversion(IReport report);
    }

    public static class ReportReader
    {
        public static IReport Convert(string path)
        {
            IReport report = Read(path);
            IReportConverter converter = FindConverter();
            foreach (IExpression expression in report.Pages.SelectMany(p => p.Sections).SelectMany(s => s.Elements).OfType<IExpression>())
                expression.Expression = converter.ConvertExpression(expression.Expression, null);
            report.DataSourceName = converter.DataSourceName;
            converter.FinalizeConversion(report);
            return report;
        }

        /// <summary>The credentials are accepted as given: the stand-in data source never asks for them.</summary>
        public static IReport Convert(string path, string username, string password)
        {
            return Convert(path);
        }

        static IReportConverter FindConverter()
        {
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (Exception) { continue; }
                Type type = types.FirstOrDefault(t => typeof(IReportConverter).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
                if (type != null)
                    return (IReportConverter)Activator.CreateInstance(type);
            }
            throw new InvalidOperationException("No report converter beside the program");
        }

        static IReport Read(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length < 10 || Encoding.ASCII.GetString(bytes, 0, 8) != "LEGACYRP")
                throw new InvalidDataException("Not a legacy report: " + path);
            Report report = new Report();
            report.QueryAttributes.Add(new Sage.Query.Engine.Attribute("Type", (int)bytes[8]));
            Page page = null;
            Section section = null;
            foreach (string line in Encoding.UTF8.GetString(bytes, 10, bytes.Length - 10).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0))
            {
                int equals = line.IndexOf('=');
                string key = equals < 0 ? line : line.Substring(0, equals);
                string value = equals < 0 ? "" : line.Substring(equals + 1);
                string[] fields = value.Split('|');
                switch (key)
                {
                    case "Kind": report.ReportType = (ReportType)Enum.Parse(typeof(ReportType), value); break;
                    case "DataObject": report.DataObject = value; break;
                    case "Filter": report.FilterExpression = value; break;
                    case "Sorts": report.Sorts = value; break;
                    case "GroupExpression": report.DataGroups.GroupExpression = value; break;
                    case "Criterion":
                        if (fields[0] == "Select")
                            report.Criteria.Add(new SelectCriterion { Name = fields[1], CriterionType = Int32.Parse(fields[2]) });
                        else
                            report.Criteria.Add(new IntegerBetweenCriterion { Name = fields[1], DefaultLowValue = Int32.Parse(fields[2]), DefaultHighValue = Int32.Parse(fields[3]) });
                        break;
                    case "Page":
                        page = new Page();
                        report.Pages.Add(page);
                        break;
                    case "Section":
                        SectionType type = (SectionType)Enum.Parse(typeof(SectionType), fields[0]);
                        section = type == SectionType.GroupHeader ? new GroupHeaderSection()
                            : type == SectionType.GroupFooter ? new GroupFooterSection() : new Section(type);
                        section.Visible = fields[1] == "1";
                        section.Dimension = Double.Parse(fields[2], System.Globalization.CultureInfo.InvariantCulture);
                        section.FilterExpression = fields[3].Length == 0 ? null : fields[3];
                        page.Sections.Add(section);
                        break;
                    case "Variable":
                        fields = value.Split(new[] { '|' }, 4);
                        section.Elements.Add(new Variable
                        {
                            Name = fields[0].Length == 0 ? null : fields[0],
                            Function = (VariableFunction)Enum.Parse(typeof(VariableFunction), fields[1]),
                            Sign = (VariableSign)Enum.Parse(typeof(VariableSign), fields[2]),
                            Expression = fields[3]
                        });
                        break;
                    case "Textbox":
                        fields = value.Split(new[] { '|' }, 2);
                        section.Elements.Add(new Textbox { Name = fields[0], ConditionalFormatting = fields[1].Length == 0 ? null : fields[1] });
                        break;
                    default:
                        throw new InvalidDataException("Unknown line in legacy report: " + line);
                }
            }
            return report;
        }
    }
}

namespace Sage.Reporting.Engine.Model
{
    /// <summary>Writes a converted report as plain XML.</summary>
    public static class ReportFile
    {
        public static void SaveToFile(IReport report, string path)
        {
            Func<ISection, object> place = s => s == null ? null : (object)((IPage)s.Parent).Sections.IndexOf(s);
            new XElement("Report",
                new XAttribute("kind", report.ReportType),
                new XAttribute("flags", report.Flags),
                new XAttribute("dataSource", report.DataSourceName ?? ""),
                new XElement("DataObject", report.DataObject),
                new XElement("Filter", report.FilterExpression),
                new XElement("Sorts", report.Sorts),
                new XElement("GroupExpression", report.DataGroups.GroupExpression),
                report.QueryAttributes.Select(a => new XElement("QueryAttribute", new XAttribute("name", a.Name), new XAttribute("value", a.Value))),
                report.Criteria.Select(c => new XElement("Criterion",
                    new XAttribute("kind", c.GetType().Name), new XAttribute("name", c.Name),
                    c is ISelectCriterion ? new object[] {
                        new XAttribute("type", Criterion.GetCriterionType(c)),
                        new XElement("Query", ((ISelectCriterion)c).Query),
                        new XElement("DisplayProperty", ((ISelectCriterion)c).DisplayProperty),
                        new XElement("ValueProperty", ((ISelectCriterion)c).ValueProperty) } : null,
                    c is IntegerBetweenCriterion ? new object[] {
                        new XAttribute("defaultLow", ((IntegerBetweenCriterion)c).DefaultLowValue),
                        new XAttribute("defaultHigh", ((IntegerBetweenCriterion)c).DefaultHighValue) } : null)),
                report.Pages.Select(p => new XElement("Page", p.Sections.Select(s => new XElement("Section",
                    new XAttribute("type", s.SectionType),
                    new XAttribute("visible", s.Visible),
                    new XAttribute("height", s.Dimension),
                    s is IGroupHeaderSection ? new XElement("GroupExpression", ((IGroupHeaderSection)s).GroupExpression) : null,
                    new XElement("Filter", s.FilterExpression),
                    s.Elements.Select(e => e is Variable ? new XElement("Variable",
                        new XAttribute("name", e.Name ?? ""),
                        new XAttribute("function", ((Variable)e).Function),
                        new XAttribute("sign", ((Variable)e).Sign),
                        new XAttribute("decimalPlaces", ((ValueNumericFormatProvider)((Variable)e).DataStyle.NumericFormatProvider).MaxDecimalPlaces),
                        place(((Variable)e).ResetSection) == null ? null : new XAttribute("resetSection", place(((Variable)e).ResetSection)),
                        place(((Variable)e).EvaluateSection) == null ? null : new XAttribute("evaluateSection", place(((Variable)e).EvaluateSection)),
                        new XElement("Expression", ((Variable)e).Expression))
                        : new XElement("Textbox", new XAttribute("name", e.Name ?? ""), new XElement("ConditionalFormatting", ((Textbox)e).ConditionalFormatting)))))))
            ).Save(path);
        }
    }
}
