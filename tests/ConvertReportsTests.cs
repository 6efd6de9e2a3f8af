/*
 * Drives the report converter window through its named controls, using legacy report files written
 * into a temporary folder for each test, and calls its private conversion method by reflection.
 * Every interaction is followed by Pump, which runs the message loop so that the window's timers
 * and the test's dialog-closing timer can fire. Without the pump, typed paths never list and
 * dialogs never close. The constructor starts the closer, and Dispose stops it, disposes the last
 * opened window and clears the data-source registry override. The later tests convert single
 * reports through ConvertWith and check how joins, filters and sorts are rewritten in the saved
 * XML.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using ConvertReports;
using Xunit;

namespace Tests
{
    public class ConvertReportsTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID-named folder for each test instance keeps the files of different tests
        /// apart.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Holds the most recently opened window; Open overwrites it and Dispose disposes only this
        /// one, so a test that opens a second window disposes the first itself.
        /// </summary>
        ReportConverter _form;
        /// <summary>
        /// Records every dialog the closer has met; a dialog still open on a later tick is seen
        /// again but counted once, which the dialog-count assertion relies on.
        /// </summary>
        readonly System.Collections.Generic.HashSet<Form> _dialogs = new System.Collections.Generic.HashSet<Form>();
        /// <summary>
        /// A WinForms timer, so its Tick runs on this thread only while messages are pumped, either
        /// by Pump or by a modal dialog's own loop.
        /// </summary>
        readonly Timer _dialogCloser;

        public ConvertReportsTests()
        {
            Directory.CreateDirectory(_dir);
            // Accepts any dialog that opens over the window (folder browser, message boxes).
            _dialogCloser = new Timer { Interval = 100 };
            _dialogCloser.Tick += delegate
            {
                // The open-form list is copied with ToList before the loop, because accepting or
                // closing a dialog removes it from Application.OpenForms during enumeration; the
                // converter and progress windows are left alone.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => !(f is ReportConverter) && !(f is SingleProgress)).ToList())
                {
                    _dialogs.Add(dialog);
                    // Dialogs with an accept button are accepted through it rather than dismissed;
                    // the rest are closed.
                    if (dialog.AcceptButton != null)
                        dialog.AcceptButton.PerformClick();
                    else
                        dialog.Close();
                }
            };
            _dialogCloser.Start();
        }

        public void Dispose()
        {
            _dialogCloser.Dispose();
            if (_form != null)
                _form.Dispose();
            // Only one test sets DATASOURCE_REGISTRY, and clearing it here keeps its empty
            // registry from reaching the next test.
            Environment.SetEnvironmentVariable("DATASOURCE_REGISTRY", null);
        }

        /// <summary>
        /// Puts a "Kind=" line before the given lines and delegates to ConversionTests.WriteLegacy;
        /// callers use the returned string as the written file's path.
        /// </summary>
        string Legacy(string name, int type, string kind, params string[] lines)
        {
            return ConversionTests.WriteLegacy(_dir, name, type, new[] { "Kind=" + kind }.Concat(lines).ToArray());
        }

        /// <summary>
        /// Shows the window and pumps briefly so its load-time work runs before the test touches
        /// any control.
        /// </summary>
        ReportConverter Open(params string[] args)
        {
            _form = new ReportConverter(args);
            _form.Show();
            Pump(100);
            return _form;
        }

        /// <summary>
        /// Calls Application.DoEvents for a span of wall-clock time, sleeping 10 ms between rounds;
        /// the converter's listing timer and the dialog closer fire only inside this loop.
        /// </summary>
        static void Pump(int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Searches the whole control tree; Single throws when no control, or more than one, has
        /// that name.
        /// </summary>
        T Control<T>(string name) where T : Control
        {
            return (T)_form.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Pumps after the click so that work the click starts, such as relisting or dialogs, has
        /// run before the assertions.
        /// </summary>
        void Click(string button)
        {
            Control<Button>(button).PerformClick();
            Pump(100);
        }

        string[] Items()
        {
            return Control<CheckedListBox>("reportList").Items.Cast<object>().Select(i => i.ToString()).ToArray();
        }

        string[] Checked()
        {
            return Control<CheckedListBox>("reportList").CheckedItems.Cast<object>().Select(i => i.ToString()).ToArray();
        }

        /// <summary>
        /// Invokes the private DoConvert(path, username, password) and returns its result text,
        /// which begins "Converted: " on success.
        /// </summary>
        static string DoConvert(ReportConverter form, string path, string username, string password)
        {
            return (string)typeof(ReportConverter).GetMethod("DoConvert", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { path, username, password });
        }

        [Fact]
        public void ATypedFolderListsItsReportsAfterTheTimer()
        {
            // Every extension listed here counts except f.txt; sub counts only once the search is
            // recursive, and the DEMODATA folder stays out even then.
            foreach (string name in new[] { "e.stm", "d.slb", "c.slt", "b.sly", "a.srt", "f.txt", Path.Combine("sub", "g.srt"), Path.Combine("DEMODATA", "h.srt") })
                Legacy(name, 0, "DataGrid");
            Open();
            Control<TextBox>("txtPath").Text = _dir;
            // Typing alone lists nothing; the list fills only after the 800 ms pump, so listing
            // waits on a timer.
            Assert.Empty(Items());
            Pump(800);
            // Entries come back sorted by name, not in the order they were written.
            Assert.Equal(new[] { "a.srt", "b.sly", "c.slt", "d.slb", "e.stm" }, Items().Select(Path.GetFileName));

            Control<CheckBox>("chkRecursive").Checked = true;
            Pump(100);
            Assert.Equal(new[] { "a.srt", "b.sly", "c.slt", "d.slb", "e.stm", "g.srt" }, Items().Select(Path.GetFileName));

            // A path to a folder that doesn't exist leaves the previous six entries in place.
            Control<TextBox>("txtPath").Text = Path.Combine(_dir, "missing");
            Pump(800);
            Assert.Equal(6, Items().Length);

            Control<CheckedListBox>("reportList").SetItemChecked(0, true);
            // Swap inverts the ticks, so with one of six ticked the other five end up ticked.
            Click("cmdSwap");
            Assert.Equal(5, Checked().Length);
            Assert.DoesNotContain(Items()[0], Checked());
            Click("cmdNone");
            Assert.Empty(Checked());
            Click("cmdSelectAll");
            Assert.Equal(6, Checked().Length);
        }

        [Fact]
        public void BrowseLastCompanyAndProgramPathSetTheFolderAndFillTheList()
        {
            Legacy("a.srt", 0, "DataGrid");
            string other = Path.Combine(_dir, "other");
            Legacy(Path.Combine("other", "b.sly"), 0, "DataGrid");
            // The ini file goes where WINDIR points, and its LastDataPath names the other folder
            // that the last-company button should pick.
            File.WriteAllText(Path.Combine(_dir, "Sage.ini"), "[SG50]\nLastDataPath=" + other + "\n");
            Environment.SetEnvironmentVariable("WINDIR", _dir);
            Open();

            Control<TextBox>("txtPath").Text = _dir;
            // The closer accepts the browser; the path keeps the typed folder and the list is
            // refilled for it.
            Click("cmdBrowse");
            Pump(500);
            Assert.NotEmpty(_dialogs);
            Assert.Equal(_dir, Control<TextBox>("txtPath").Text);
            Assert.Equal(new[] { "a.srt" }, Items().Select(Path.GetFileName));

            Click("cmdLastCompany");
            Assert.Equal(other, Control<TextBox>("txtPath").Text);
            Assert.Equal(new[] { "b.sly" }, Items().Select(Path.GetFileName));

            // The program path is read from this key's default value; the tree is deleted in
            // finally so the key doesn't outlast the test even if the click throws.
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Sage\\Line 50\\LastInstallPath"))
                key.SetValue("", _dir);
            try
            {
                Click("cmdProgramPath");
            }
            finally
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Sage");
            }
            Assert.Equal(_dir, Control<TextBox>("txtPath").Text);
            Assert.Equal(new[] { "a.srt" }, Items().Select(Path.GetFileName));
        }

        [Fact]
        public void ConvertingTheCheckedReportsSavesEachByItsKindAndLogsTheResults()
        {
            string[] kinds = { "DataGrid", "FreeForm", "Letter", "Label", "Template", "Form" };
            // Report i gets type 20 + i and kind i, so r1 should show up in the type listing with
            // 21.
            for (int i = 0; i < kinds.Length; i++)
                Legacy("r" + i + ".srt", 20 + i, kinds[i], "Page", "Section=Detail|1|12|", "Variable=|None|AsIs|STOCK.QTY_SHORT");
            // s.sly is not a report, so its conversion throws; t.slt is listed and then deleted
            // before converting, so it is reported missing.
            File.WriteAllText(Path.Combine(_dir, "s.sly"), "not a report");
            string gone = Legacy("t.slt", 0, "DataGrid");
            Open();
            Control<TextBox>("txtPath").Text = _dir;
            Pump(800);
            File.Delete(gone);
            Click("cmdSelectAll");
            Click("cmdConvert");

            // Each kind is saved under its own extension in the same order as kinds (DataGrid as
            // .report, FreeForm as .layout and so on), with the kind kept as an attribute.
            string[] extensions = { "report", "layout", "letter", "label", "template", "form" };
            for (int i = 0; i < kinds.Length; i++)
                Assert.Equal(kinds[i], (string)XElement.Load(Path.Combine(_dir, "r" + i + "." + extensions[i])).Attribute("kind"));
            string[] results = Items();
            // The six successes are compared after sorting, so their order among themselves isn't
            // checked; the two failures follow in list order.
            Assert.Equal(kinds.Select((k, i) => "Converted: " + Path.Combine(_dir, "r" + i + ".srt")), results.Take(6).OrderBy(r => r));
            Assert.StartsWith("Exception thrown: " + Path.Combine(_dir, "s.sly") + ": ", results[6]);
            Assert.Equal("Unable to find report file: " + gone, results[7]);
            // The log file holds exactly the lines shown in the list.
            Assert.Equal(results, File.ReadAllLines(Path.Combine(_dir, "Convert.log")));
            string[] rows = File.ReadAllLines(Path.Combine(_dir, "ReportType.csv"));
            // The type listing holds seven rows, and the r1 row reads folder, base name and type
            // 21.
            Assert.Equal(7, rows.Length);
            Assert.Contains(_dir + ",r1,21", rows);
            // The batch used the credentials of the registered data source.
            Assert.Equal("MANAGER", typeof(ReportConverter).GetField("_Username", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form));
            Assert.True(Control<Button>("cmdConvert").Enabled);

            // Pressed again, converted entries convert anew and failed ones, whose text is no path, are reported.
            Click("cmdConvert");
            Assert.Equal(results.Take(6), Items().Take(6));
            Assert.Equal("Unable to find report file: " + results[6], Items()[6]);
            // The button is enabled again after each batch.
            Assert.True(Control<Button>("cmdConvert").Enabled);
        }

        [Fact]
        public void CredentialsComeFromTheArgumentsThenTheRegistryThenTheTextBoxes()
        {
            string report = Legacy("a.srt", 0, "DataGrid");
            // With only credential switches and no files, the window stays open instead of running
            // a batch and closing.
            ReportConverter form = Open("/UBOB", "/Psecret");
            Assert.False(form.IsDisposed);
            Assert.Equal("Converted: " + report, DoConvert(form, report, "BOB", "secret"));
            // The registered data-source record is read back to show that the credentials were not
            // stored in its attributes.
            var provider = new Sage.Query.Engine.DataSourceRegistry()["SageLine50v13"];
            Assert.NotNull(provider.Attributes);
            Assert.False(provider.Attributes.Contains("UID") || provider.Attributes.Contains("PWD"));
            Control<TextBox>("txtPath").Text = _dir;
            Pump(800);
            Click("cmdSelectAll");
            Click("cmdConvert");
            // The batch kept the username from the arguments rather than the registered one.
            Assert.Equal("BOB", typeof(ReportConverter).GetField("_Username", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));

            // An empty registry file makes the data-source lookup find no record.
            string registry = Path.Combine(_dir, "none.xml");
            File.WriteAllText(registry, "<DataSources />");
            Environment.SetEnvironmentVariable("DATASOURCE_REGISTRY", registry);
            // The first window is disposed before Open replaces the field, since Dispose handles
            // only the last one.
            _form.Dispose();
            form = Open();
            Control<TextBox>("txtUsername").Text = "TYPED";
            Control<TextBox>("txtPath").Text = _dir;
            Pump(800);
            Click("cmdSelectAll");
            Click("cmdConvert");
            // With no record, the batch fails for the report whatever is typed into the username
            // box.
            Assert.Equal("Exception thrown: " + report + ": DataSourceRegistry doesn't have a record for SageLine50v13 (have you run Line 50 yet?)", Items()[0]);
            // The direct call with empty credentials still converts, so the failing lookup happens
            // only on the batch path.
            Assert.Equal("Converted: " + report, DoConvert(form, report, "", ""));
        }

        [Fact]
        public void PasswordAnswersALoginPromptUntilStopped()
        {
            // The window carries the login prompt's title, and its fields are added out of tab
            // order, so correctly filled fields show that the helper goes by tab index.
            var prompt = new Form { Text = "Data source Login" };
            TextBox user = new TextBox { TabIndex = 0 }, password = new TextBox { TabIndex = 1, UseSystemPasswordChar = true };
            Button ok = new Button { TabIndex = 2 };
            int accepted = 0;
            // Each OK press is counted and hides the window.
            ok.Click += delegate { accepted++; prompt.Hide(); };
            prompt.Controls.AddRange(new Control[] { password, ok, user });
            prompt.AcceptButton = ok;
            prompt.Show();
            var pw = new Password("MANAGER", "secret");
            // The helper loops on its own thread while this thread pumps messages so that the
            // window can respond.
            var thread = new System.Threading.Thread(pw.EnterUsernamePassword);
            thread.Start();
            Pump(500);
            // Stop ends the loop, and the five-second join shows that the thread really exits.
            pw.Stop();
            Assert.True(thread.Join(5000));
            Assert.Equal("MANAGER", user.Text);
            Assert.Equal("secret", password.Text);
            Assert.True(accepted > 0);
            prompt.Dispose();
        }

        [Fact]
        public void TheCommandLineConvertsBehindTheProgressWindowAndKeepsExistingOutputs()
        {
            Legacy("a.srt", 0, "DataGrid");
            Legacy("b.sly", 0, "FreeForm");
            File.WriteAllText(Path.Combine(_dir, "b.layout"), "kept");
            // This extension is not a report kind, and the log shows it is skipped without a line.
            File.WriteAllText(Path.Combine(_dir, "c.scc"), "source control");
            // The file arguments are relative, so the current directory is switched to the test
            // folder and restored in finally.
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = _dir;
            // As in the program's Main, WinForms runs the worker's events on this thread.
            var context = System.Threading.SynchronizationContext.Current;
            System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                // With file arguments, the constructor runs the whole batch, shows its dialogs and
                // disposes the window before it returns.
                _form = new ReportConverter(new[] { "/UMANAGER", "/P", "a.srt", "b.sly", "c.scc", "d.srt" });
            }
            finally
            {
                System.Threading.SynchronizationContext.SetSynchronizationContext(context);
                Environment.CurrentDirectory = cwd;
            }
            Assert.True(_form.IsDisposed);
            // Three separate dialogs opened during the batch and were dismissed.
            Assert.Equal(3, _dialogs.Count);
            Assert.Equal("DataGrid", (string)XElement.Load(Path.Combine(_dir, "a.report")).Attribute("kind"));
            // An existing output is left untouched and logged as already existing rather than
            // overwritten.
            Assert.Equal("kept", File.ReadAllText(Path.Combine(_dir, "b.layout")));
            // Each result is logged and shown once, in order, though the worker goes on to the next file.
            Assert.Equal(new[] { "Converted: a.srt", "File b.layout already exists", "Unable to find report file: d.srt" }, File.ReadAllLines(Path.Combine(_dir, "Convert.log")));
        }

        /// <summary>
        /// Writes a DataGrid report under a unique name, converts it directly with empty
        /// credentials and returns the saved .report XML; the window is disposed each time so that
        /// repeated calls in one test don't pile up.
        /// </summary>
        XElement ConvertWith(params string[] lines)
        {
            string path = Legacy(Guid.NewGuid() + ".srt", 0, "DataGrid", lines);
            Assert.StartsWith("Converted: ", DoConvert(Open(), path, "", ""));
            _form.Dispose();
            return XElement.Load(Path.ChangeExtension(path, "report"));
        }

        /// <summary>
        /// The join chain reused by the category tests; its last part, STATIC JOIN COMPANY, stays
        /// when the other joins are dropped.
        /// </summary>
        const string AccrepJoins = "CROSS JOIN CATEGORY INNER JOIN CAT_TITLE ON CATEGORY.CHART = CAT_TITLE.CHART INNER JOIN CHART_LIST ON CATEGORY.CHART = CHART_LIST.CHART STATIC JOIN COMPANY";
        /// <summary>
        /// The filter the converter adds to tie nominal ledger accounts to each category's
        /// LOW-to-HIGH range.
        /// </summary>
        const string Range = "NOMINAL_LEDGER.ACCOUNT_REF >= CATEGORY.LOW And NOMINAL_LEDGER.ACCOUNT_REF <= CATEGORY.HIGH";

        [Fact]
        public void UnusedCategoryJoinsAreDropped()
        {
            // The only category field sits in an expression with AUDIT_JOURNAL.AMOUNT; in that
            // case the category, title and chart joins are all dropped and no filter is added.
            XElement unused = ConvertWith("DataObject=AUDIT_JOURNAL " + AccrepJoins, "Page", "Section=Detail|1|12|", "Variable=|None|AsIs|AUDIT_JOURNAL.AMOUNT + CATEGORY.NAME");
            Assert.Equal("AUDIT_JOURNAL STATIC JOIN COMPANY", unused.Element("DataObject").Value);
            Assert.Equal("", unused.Element("Filter").Value);

            // A title field in a variable, a chart field in a text box, or a category test in a
            // section condition each keeps the joins.
            foreach (string use in new[] { "Variable=|None|AsIs|CAT_TITLE.TITLE", "Textbox=T|CHART_LIST.NAME = 1" })
                Assert.StartsWith("AUDIT_JOURNAL CROSS JOIN CATEGORY", ConvertWith("DataObject=AUDIT_JOURNAL " + AccrepJoins, "Page", "Section=Detail|1|12|", use).Element("DataObject").Value);
            Assert.StartsWith("AUDIT_JOURNAL CROSS JOIN CATEGORY", ConvertWith("DataObject=AUDIT_JOURNAL " + AccrepJoins, "Page", "Section=Detail|1|12|CATEGORY.CATEGORY > 1").Element("DataObject").Value);
        }

        [Fact]
        public void UsedCategoriesAreJoinedToTheNominalLedger()
        {
            XElement joined = ConvertWith("DataObject=AUDIT_JOURNAL " + AccrepJoins, "Page", "Section=Detail|1|12|", "Variable=|None|AsIs|CATEGORY.NAME");
            // NOMINAL_LEDGER is cross-joined ahead of the kept STATIC JOIN COMPANY, the range and
            // title filter are added, and the sorts go by asset flag then account reference (the
            // expected text has two spaces after the comma).
            Assert.Equal("AUDIT_JOURNAL " + AccrepJoins.Replace(" STATIC JOIN COMPANY", "") + " CROSS JOIN NOMINAL_LEDGER STATIC JOIN COMPANY", joined.Element("DataObject").Value);
            Assert.Equal(Range + " AND CATEGORY.CATEGORY = CAT_TITLE.CATEGORY", joined.Element("Filter").Value);
            Assert.Equal("CATEGORY.FLAG_ASSET_LIABILITY ASC,  NOMINAL_LEDGER.ACCOUNT_REF ASC", joined.Element("Sorts").Value);
            // A group expression gains the same two fields after its own.
            Assert.Equal("G, CATEGORY.FLAG_ASSET_LIABILITY, NOMINAL_LEDGER.ACCOUNT_REF", ConvertWith("DataObject=CATEGORY.X CROSS JOIN CATEGORY", "GroupExpression=G").Element("GroupExpression").Value);

            // When NOMINAL_LEDGER is already in the data object, only the range is added, ANDed
            // after the existing filter, and the sorts stay as they were.
            XElement existing = ConvertWith("DataObject=NOMINAL_LEDGER CROSS JOIN CATEGORY", "Filter=A = 1", "Sorts=X ASC");
            Assert.Equal("NOMINAL_LEDGER CROSS JOIN CATEGORY", existing.Element("DataObject").Value);
            Assert.Equal("A = 1 AND " + Range, existing.Element("Filter").Value);
            Assert.Equal("X ASC", existing.Element("Sorts").Value);

            XElement sorted = ConvertWith("DataObject=CATEGORY.X CROSS JOIN CATEGORY", "Sorts=X ASC");
            // Without STATIC JOIN COMPANY, the ledger join is appended with a trailing space, and
            // the sorts gain the two fields with a trailing space too.
            Assert.Equal("CATEGORY.X CROSS JOIN CATEGORY CROSS JOIN NOMINAL_LEDGER ", sorted.Element("DataObject").Value);
            Assert.Equal("X ASC, CATEGORY.FLAG_ASSET_LIABILITY ASC, NOMINAL_LEDGER.ACCOUNT_REF ASC ", sorted.Element("Sorts").Value);
            // Sorts that already name the account reference are kept unchanged.
            Assert.Equal("NOMINAL_LEDGER.ACCOUNT_REF ASC", ConvertWith("DataObject=CATEGORY.X CROSS JOIN CATEGORY", "Sorts=NOMINAL_LEDGER.ACCOUNT_REF ASC").Element("Sorts").Value);
        }

        [Fact]
        public void ClearedSplitsAreLimitedToTheClearedRange()
        {
            const string cleared = "CLEARED_TRAN_RANGE.START_TRAN_NUMBER <= AUDIT_HISTORY_SPLIT.TRAN_NUMBER AND CLEARED_TRAN_RANGE.END_TRAN_NUMBER >= AUDIT_HISTORY_SPLIT.TRAN_NUMBER";
            // Crossing in CLEARED_TRAN_RANGE adds the transaction-number range filter, ANDed after
            // any existing one; without that join no filter is added.
            Assert.Equal(cleared, ConvertWith("DataObject=AUDIT_HISTORY_SPLIT CROSS JOIN CLEARED_TRAN_RANGE").Element("Filter").Value);
            Assert.Equal("A = 1 AND " + cleared, ConvertWith("DataObject=AUDIT_HISTORY_SPLIT CROSS JOIN CLEARED_TRAN_RANGE", "Filter=A = 1").Element("Filter").Value);
            Assert.Equal("", ConvertWith("DataObject=AUDIT_HISTORY_SPLIT").Element("Filter").Value);
        }
    }
}
