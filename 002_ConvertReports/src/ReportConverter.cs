/*
 * Converts legacy report files into the reporting library's newer format, either from a window or
 * from command-line arguments. In the window, a folder path fills a checked list with matching
 * files. The Convert button then runs DoConvert on each checked item on the UI thread, replaces
 * each entry with its result, and appends a log line and a CSV row in that folder. On the command
 * line, the constructor runs DoConvert for each file argument on a BackgroundWorker behind a modal
 * progress window, logs and shows each result, then closes that window. DoConvert reads a file,
 * rewrites its query text in RepmapAccrepJoins, and saves it next to the source under an extension
 * chosen by report type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using Sage.Reporting.Engine;
using Sage.Reporting.Conversion;
using Sage.Reporting.Model;
using Sage.Reporting.Engine.Model;
using Sage.Designer.Model;
using System.Threading;
using System.Security.Permissions;

namespace ConvertReports
{
    /// <summary>
    /// One form serves both modes; _bCLI, set once in the constructor, picks the mode and also
    /// decides whether DoConvert may overwrite existing output.
    /// </summary>
    public class ReportConverter : Form
    {
        /// <summary>
        /// True when at least one argument is neither a /U nor a /P switch; the constructor then
        /// does all the work and the window's controls are never built.
        /// </summary>
        bool _bCLI;
        /// <summary>
        /// Credentials passed to every DoConvert call; they come from /U and /P arguments or are
        /// filled on the first Convert click while still empty, and an empty username makes
        /// DoConvert read the report without credentials.
        /// </summary>
        internal string _Username;
        internal string _Password;
        /// <summary>
        /// All command-line arguments, switches included; RunConverts_DoWork filters out the
        /// switches itself.
        /// </summary>
        internal string[] _args;

        // This function is used to import the values from any ini file
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(
           string section,
            string key,
           string def,
            StringBuilder retVal,
           int size,
           string filePath);

        // This method is used to convert 1 report.
        internal string DoConvert(string path, string username, string password)
        {
            // Every outcome comes back as a one-line message instead of an exception; callers log
            // or show it and the window puts it back into the list, so the prefixes matter
            // ("Converted: " is stripped again by cmdConvert_Click).
            if (!File.Exists(path))
            {
                return "Unable to find report file: " + path;
            }
            try
            {
                Application.DoEvents();

                IReport report;
                // With no username the reader gets the path alone; otherwise the credentials are
                // also added to the provider's attributes for the read and removed once Convert
                // returns.
                if (String.IsNullOrEmpty(username))
                {
                    report = ReportReader.Convert(path);
                }
                else
                {
                    Sage.Query.Engine.DataSourceRegistry registry = new Sage.Query.Engine.DataSourceRegistry();
                    // The provider is looked up by a fixed name in a newly created registry; when
                    // none is registered, the exception below is caught and returned as an
                    // "Exception thrown" message.
                    Sage.Query.Engine.Model.DataProvider.IDataProvider provider = registry["SageLine50v13"];
                    if (provider != null)
                    {
                        if (provider.Attributes == null)
                        {
                            provider.Attributes = new Sage.Query.Engine.Attributes();
                        }
                        ((ICollection<Sage.Query.Engine.Model.IAttribute>)provider.Attributes).Add(new Sage.Query.Engine.Attribute("UID", username));
                        ((ICollection<Sage.Query.Engine.Model.IAttribute>)provider.Attributes).Add(new Sage.Query.Engine.Attribute("PWD", password));
                        report = ReportReader.Convert(path, username, password);
                        provider.Attributes.Remove("UID");
                        provider.Attributes.Remove("PWD");
                    }
                    else
                    {
                        throw new Exception("DataSourceRegistry doesn't have a record for SageLine50v13 (have you run Line 50 yet?)");
                    }
                }

                Application.DoEvents();

                // A null report becomes a "Conversion failed" message rather than an exception.
                if (report != null)
                {
                    RepmapAccrepJoins(ref report);

                    // A type not listed keeps "report"; for example C:\R\sales.srt read as
                    // FreeForm is saved as C:\R\sales.layout, beside the source.
                    string extension = "report";
                    switch (report.ReportType)
                    {
                        case ReportType.DataGrid: extension = "report"; break;
                        case ReportType.FreeForm: extension = "layout"; break;
                        case ReportType.Letter: extension = "letter"; break;
                        case ReportType.Label: extension = "label"; break;
                        case ReportType.Template: extension = "template"; break;
                        case ReportType.Form: extension = "form"; break;
                    }

                    // Only command-line runs refuse to replace an existing output file; from the
                    // window the same file is overwritten.
                    if ((_bCLI) && (File.Exists(Path.ChangeExtension(path, extension))))
                    {
                        return "File " + Path.ChangeExtension(path, extension) + " already exists";
                    }

                    string newFile = Path.ChangeExtension(path, extension);
                    // Flags the report as produced by conversion before it is written.
                    report.Flags |= ReportFlags.IsConvert;
                    Sage.Reporting.Engine.Model.ReportFile.SaveToFile(report, newFile);
                    return "Converted: " + path;
                }

                return "Conversion failed: " + path;
            }
            catch (System.Exception ex)
            {
                return "Exception thrown: " + path + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Returns true at the first section that mentions any table name: as a substring of its
        /// filter, as the start of a Variable's expression, or as a substring of a Textbox's
        /// conditional formatting. Null sections and null filters or formatting are skipped, and a
        /// page with no match gives false.
        /// </summary>
        private bool PageContains(string[] tables, Sage.Reporting.Engine.Model.Page page)
        {
            foreach (ISection section in page.Children)
            {
                if (section != null)
                {
                    if (section.FilterExpression != null)
                    {
                        foreach (string t in tables)
                        {
                            if (section.FilterExpression.Contains(t))
                            {
                                return true;
                            }
                        }
                    }

                    foreach (object ele in ((Sage.Designer.Model.IElement)section).Children)
                    {
                        Variable var = ele as Variable;
                        if (var != null)
                        {
                            foreach (string t in tables)
                            {
                                if (var.Expression.StartsWith(t))
                                {
                                    return true;
                                }
                            }
                        }

                        Textbox tb = ele as Textbox;
                        if ((tb != null) && (tb.ConditionalFormatting != null))
                        {
                            foreach (string t in tables)
                            {
                                if (tb.ConditionalFormatting.Contains(t))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }



        // Fix for repmap.rpt
        private void RepmapAccrepJoins(ref IReport pReport)
        {
            // Three rewrites of the query text run in order. First, if the query ends with this
            // join chain and no page refers to CATEGORY, CAT_TITLE or CHART_LIST, the chain is cut
            // down to its final static join. Running this first matters: once the chain is cut,
            // the query often no longer contains " CATEGORY", and the second rewrite is then
            // skipped.
            string accrepJoins = "CROSS JOIN CATEGORY INNER JOIN CAT_TITLE ON CATEGORY.CHART = CAT_TITLE.CHART INNER JOIN CHART_LIST ON CATEGORY.CHART = CHART_LIST.CHART STATIC JOIN COMPANY";
            if ((pReport.DataObject != null) && (pReport.DataObject.EndsWith(accrepJoins)))
            {
                string[] tables = new string[3] { "CATEGORY", "CAT_TITLE", "CHART_LIST" };
                bool found = false;
                // Stops at the first page that uses any of the tables; each element of Pages is
                // cast to Page.
                foreach (IElement element in pReport.Pages)
                {
                    Sage.Reporting.Engine.Model.Page page = (Sage.Reporting.Engine.Model.Page)element;
                    if (PageContains(tables, page))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    pReport.DataObject = pReport.DataObject.Replace(accrepJoins, "STATIC JOIN COMPANY");
                }
            }

            // The search text starts with a space, so a query that begins with CATEGORY doesn't
            // match.
            if ((pReport.DataObject != null) &&
                (pReport.DataObject.Contains(" CATEGORY")))
            {
                // Adds a cross join to NOMINAL_LEDGER when absent and keeps a trailing static join
                // last. Example: "X CROSS JOIN CATEGORY STATIC JOIN COMPANY" is cut before the
                // space ahead of the static join to "X CROSS JOIN CATEGORY", then becomes "X CROSS
                // JOIN CATEGORY CROSS JOIN NOMINAL_LEDGER STATIC JOIN COMPANY".
                if (!pReport.DataObject.Contains("NOMINAL_LEDGER"))
                {
                    bool hadCompany = false;
                    if (pReport.DataObject.EndsWith("STATIC JOIN COMPANY"))
                    {
                        hadCompany = true;
                        pReport.DataObject = pReport.DataObject.Substring(0, pReport.DataObject.IndexOf("STATIC JOIN COMPANY") - 1);
                    }
                    pReport.DataObject += " CROSS JOIN NOMINAL_LEDGER ";
                    if (hadCompany)
                    {
                        pReport.DataObject += "STATIC JOIN COMPANY";
                    }
                }
                // Ties each ledger account to the category whose LOW..HIGH span holds its
                // reference, joined with AND to an existing filter; this runs whether or not the
                // join was just added.
                if (pReport.FilterExpression == "")
                {
                    pReport.FilterExpression = "NOMINAL_LEDGER.ACCOUNT_REF >= CATEGORY.LOW And NOMINAL_LEDGER.ACCOUNT_REF <= CATEGORY.HIGH";
                }
                else
                {
                    pReport.FilterExpression += " AND NOMINAL_LEDGER.ACCOUNT_REF >= CATEGORY.LOW And NOMINAL_LEDGER.ACCOUNT_REF <= CATEGORY.HIGH";
                }
                // When CAT_TITLE is in the query too, its rows are matched to the category.
                if (pReport.DataObject.Contains("CAT_TITLE"))
                {
                    pReport.FilterExpression += " AND CATEGORY.CATEGORY = CAT_TITLE.CATEGORY";
                }

                // Needs a "CATEGORY." column reference in the query text itself. Sorts get the
                // asset/liability flag and then the account reference, unless the account
                // reference is already sorted on. The same two columns are always appended to the
                // group expression, after a comma when one already exists.
                if (pReport.DataObject.Contains("CATEGORY.") && pReport.DataObject.Contains("NOMINAL_LEDGER"))
                {
                    if (String.IsNullOrEmpty(pReport.Sorts))
                    {
                        pReport.Sorts = "CATEGORY.FLAG_ASSET_LIABILITY ASC,  NOMINAL_LEDGER.ACCOUNT_REF ASC";
                    }
                    else
                    {
                        if (!pReport.Sorts.Contains("NOMINAL_LEDGER.ACCOUNT_REF"))
                        {
                            pReport.Sorts += ", CATEGORY.FLAG_ASSET_LIABILITY ASC, NOMINAL_LEDGER.ACCOUNT_REF ASC ";
                        }
                    }
                    pReport.DataGroups.GroupExpression += (String.IsNullOrEmpty(pReport.DataGroups.GroupExpression) ? "" : ", ") + "CATEGORY.FLAG_ASSET_LIABILITY, NOMINAL_LEDGER.ACCOUNT_REF";
                }
            }

            // Third rewrite: when both tables appear, keeps only audit splits whose transaction
            // number lies inside a cleared range, START..END inclusive, joined with AND to any
            // non-empty filter.
            if ((pReport.DataObject != null) && (pReport.DataObject.Contains("CLEARED_TRAN_RANGE")) && (pReport.DataObject.Contains("AUDIT_HISTORY_SPLIT")))
            {
                if (pReport.FilterExpression != "")
                {
                    pReport.FilterExpression += " AND ";
                }
                pReport.FilterExpression += "CLEARED_TRAN_RANGE.START_TRAN_NUMBER <= AUDIT_HISTORY_SPLIT.TRAN_NUMBER AND CLEARED_TRAN_RANGE.END_TRAN_NUMBER >= AUDIT_HISTORY_SPLIT.TRAN_NUMBER";
            }
        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Windows Form Designer generated code

        /// <summary>
        /// Only the window path of the constructor calls this; in command-line mode none of these
        /// controls exist, and RunConverts is created and wired separately.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.cmdConvert = new System.Windows.Forms.Button();
            this.rootFolder = new System.Windows.Forms.FolderBrowserDialog();
            this.txtPath = new System.Windows.Forms.TextBox();
            this.cmdBrowse = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.chkRecursive = new System.Windows.Forms.CheckBox();
            this.cmdLastCompany = new System.Windows.Forms.Button();
            this.cmdProgramPath = new System.Windows.Forms.Button();
            this.reportList = new System.Windows.Forms.CheckedListBox();
            this.cmdSelectAll = new System.Windows.Forms.Button();
            this.cmdNone = new System.Windows.Forms.Button();
            this.cmdSwap = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.RunConverts = new System.ComponentModel.BackgroundWorker();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // cmdConvert
            // 
            this.cmdConvert.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.cmdConvert.Location = new System.Drawing.Point(492, 536);
            this.cmdConvert.Name = "cmdConvert";
            this.cmdConvert.Size = new System.Drawing.Size(75, 23);
            this.cmdConvert.TabIndex = 0;
            this.cmdConvert.Text = "&Convert";
            this.cmdConvert.UseVisualStyleBackColor = true;
            this.cmdConvert.Click += new System.EventHandler(this.cmdConvert_Click);
            // 
            // txtPath
            // 
            this.txtPath.Location = new System.Drawing.Point(109, 9);
            this.txtPath.Name = "txtPath";
            this.txtPath.Size = new System.Drawing.Size(304, 20);
            this.txtPath.TabIndex = 1;
            this.txtPath.TextChanged += new System.EventHandler(this.txtPath_TextChanged);
            // 
            // cmdBrowse
            // 
            this.cmdBrowse.Location = new System.Drawing.Point(109, 35);
            this.cmdBrowse.Name = "cmdBrowse";
            this.cmdBrowse.Size = new System.Drawing.Size(83, 23);
            this.cmdBrowse.TabIndex = 2;
            this.cmdBrowse.Text = "&Browse";
            this.cmdBrowse.UseVisualStyleBackColor = true;
            this.cmdBrowse.Click += new System.EventHandler(this.cmdBrowse_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(18, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(84, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "Report Directory";
            // 
            // chkRecursive
            // 
            this.chkRecursive.AutoSize = true;
            this.chkRecursive.Location = new System.Drawing.Point(109, 64);
            this.chkRecursive.Name = "chkRecursive";
            this.chkRecursive.Size = new System.Drawing.Size(129, 17);
            this.chkRecursive.TabIndex = 10;
            this.chkRecursive.Text = "&Look in subdirectories";
            this.chkRecursive.UseVisualStyleBackColor = true;
            this.chkRecursive.CheckedChanged += new System.EventHandler(this.chkRecursive_CheckedChanged);
            // 
            // cmdLastCompany
            // 
            this.cmdLastCompany.AutoSize = true;
            this.cmdLastCompany.Location = new System.Drawing.Point(198, 35);
            this.cmdLastCompany.Name = "cmdLastCompany";
            this.cmdLastCompany.Size = new System.Drawing.Size(106, 23);
            this.cmdLastCompany.TabIndex = 11;
            this.cmdLastCompany.Text = "Use &Last Company";
            this.cmdLastCompany.UseVisualStyleBackColor = true;
            this.cmdLastCompany.Click += new System.EventHandler(this.cmdLastCompany_Click);
            // 
            // cmdProgramPath
            // 
            this.cmdProgramPath.AutoSize = true;
            this.cmdProgramPath.Location = new System.Drawing.Point(310, 35);
            this.cmdProgramPath.Name = "cmdProgramPath";
            this.cmdProgramPath.Size = new System.Drawing.Size(103, 23);
            this.cmdProgramPath.TabIndex = 12;
            this.cmdProgramPath.Text = "Use &Program Path";
            this.cmdProgramPath.UseVisualStyleBackColor = true;
            this.cmdProgramPath.Click += new System.EventHandler(this.cmdProgramPath_Click);
            // 
            // reportList
            // 
            this.reportList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.reportList.CheckOnClick = true;
            this.reportList.FormattingEnabled = true;
            this.reportList.HorizontalScrollbar = true;
            this.reportList.Location = new System.Drawing.Point(20, 85);
            this.reportList.Name = "reportList";
            this.reportList.Size = new System.Drawing.Size(701, 424);
            this.reportList.TabIndex = 13;
            // 
            // cmdSelectAll
            // 
            this.cmdSelectAll.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.cmdSelectAll.Location = new System.Drawing.Point(174, 536);
            this.cmdSelectAll.Name = "cmdSelectAll";
            this.cmdSelectAll.Size = new System.Drawing.Size(75, 23);
            this.cmdSelectAll.TabIndex = 14;
            this.cmdSelectAll.Text = "&Select All";
            this.cmdSelectAll.UseVisualStyleBackColor = true;
            this.cmdSelectAll.Click += new System.EventHandler(this.cmdSelectAll_Click);
            // 
            // cmdNone
            // 
            this.cmdNone.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.cmdNone.Location = new System.Drawing.Point(280, 536);
            this.cmdNone.Name = "cmdNone";
            this.cmdNone.Size = new System.Drawing.Size(75, 23);
            this.cmdNone.TabIndex = 15;
            this.cmdNone.Text = "Select &None";
            this.cmdNone.UseVisualStyleBackColor = true;
            this.cmdNone.Click += new System.EventHandler(this.cmdNone_Click);
            // 
            // cmdSwap
            // 
            this.cmdSwap.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.cmdSwap.Location = new System.Drawing.Point(386, 536);
            this.cmdSwap.Name = "cmdSwap";
            this.cmdSwap.Size = new System.Drawing.Size(75, 23);
            this.cmdSwap.TabIndex = 16;
            this.cmdSwap.Text = "S&wap";
            this.cmdSwap.UseVisualStyleBackColor = true;
            this.cmdSwap.Click += new System.EventHandler(this.cmdSwap_Click);
            // 
            // timer1
            // 
            this.timer1.Interval = 500;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // RunConverts
            // 
            this.RunConverts.WorkerReportsProgress = true;
            this.RunConverts.DoWork += new System.ComponentModel.DoWorkEventHandler(this.RunConverts_DoWork);
            this.RunConverts.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.RunConverts_RunWorkerCompleted);
            this.RunConverts.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.RunConverts_ProgressChanged);
            // 
            // txtUsername
            // 
            this.txtUsername.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.txtUsername.Location = new System.Drawing.Point(520, 9);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(155, 20);
            this.txtUsername.TabIndex = 17;
            this.txtUsername.Text = "MANAGER";
            // 
            // txtPassword
            // 
            this.txtPassword.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.txtPassword.Location = new System.Drawing.Point(520, 37);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(155, 20);
            this.txtPassword.TabIndex = 18;
            this.txtPassword.UseSystemPasswordChar = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(459, 12);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(55, 13);
            this.label2.TabIndex = 19;
            this.label2.Text = "&Username";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(459, 40);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(53, 13);
            this.label3.TabIndex = 20;
            this.label3.Text = "&Password";
            // 
            // ReportConverter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(741, 571);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.txtUsername);
            this.Controls.Add(this.cmdSwap);
            this.Controls.Add(this.cmdNone);
            this.Controls.Add(this.cmdSelectAll);
            this.Controls.Add(this.reportList);
            this.Controls.Add(this.cmdProgramPath);
            this.Controls.Add(this.cmdLastCompany);
            this.Controls.Add(this.chkRecursive);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cmdBrowse);
            this.Controls.Add(this.txtPath);
            this.Controls.Add(this.cmdConvert);
            this.MaximizeBox = false;
            this.MinimumSize = new System.Drawing.Size(440, 286);
            this.Name = "ReportConverter";
            this.Text = "Batch Report Converter";
            this.Load += new System.EventHandler(this.ReportConverter_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Button cmdConvert;
        private System.Windows.Forms.FolderBrowserDialog rootFolder;
        private System.Windows.Forms.TextBox txtPath;
        private System.Windows.Forms.Button cmdBrowse;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox chkRecursive;
        private System.Windows.Forms.Button cmdLastCompany;
        private System.Windows.Forms.Button cmdProgramPath;
        private System.Windows.Forms.CheckedListBox reportList;
        private System.Windows.Forms.Button cmdSelectAll;
        private System.Windows.Forms.Button cmdNone;
        private System.Windows.Forms.Button cmdSwap;
        private System.Windows.Forms.Timer timer1;
        internal System.ComponentModel.BackgroundWorker RunConverts;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;

        /// <summary>
        /// This constructor serves both the command line and the GUI versions of this program.
        /// </summary>
        /// <param name="args"></param>
        public ReportConverter(string[] args)
        {
            _Username = "";
            _Password = "";
            // Counts the arguments that are not /U or /P switches, whose value is everything after
            // the first two characters. For example {"/UJOE", "/Pabc"} leaves 0 and opens the
            // window with JOE preset, while {"C:\R\a.srt", "/UJOE"} leaves 1 and converts a.srt in
            // command-line mode.
            int argCount = args.Length;
            _bCLI = false;
            if (args.Length > 0)
            {
                foreach (string s in args)
                {
                    if (s.StartsWith("/U"))
                    {
                        _Username = s.Substring(2);
                        argCount--;
                    }
                    if (s.StartsWith("/P"))
                    {
                        _Password = s.Substring(2);
                        argCount--;
                    }
                }
                if (argCount > 0)
                {
                    _bCLI = true;
                }
            }
            if (_bCLI)                
            {
                // The log is appended in the current directory; ShowDialog blocks here until
                // RunConverts_RunWorkerCompleted sets the dialog's result, and only then is the
                // writer disposed.
                using (_errWriter = new StreamWriter(Directory.GetCurrentDirectory() + "\\Convert.log", true))
                {
                    _ProgressWin = new SingleProgress();

                    _args = args;

                    // Wire up the background worker
                    RunConverts = new BackgroundWorker();
                    RunConverts.WorkerReportsProgress = true;
                    RunConverts.DoWork += RunConverts_DoWork;
                    RunConverts.RunWorkerCompleted += RunConverts_RunWorkerCompleted;
                    RunConverts.ProgressChanged += RunConverts_ProgressChanged;
                    // Started before ShowDialog, which then holds the constructor while files are
                    // converted on the worker thread.
                    RunConverts.RunWorkerAsync();
                    _ProgressWin.ShowDialog();                                                           
                }
                // Returns before InitializeComponent, so a command-line run never builds the main
                // window's controls.
                Close();
                return;
            }
            InitializeComponent();
            // Starting folder for the window; assigning it raises TextChanged, which starts the
            // refresh timer.
            txtPath.Text = "c:\\Program Files\\Sage\\Accounts";
        }

        private void GetCredentials(out string Username, out string Password)
        {
            // Parses the registered data source's configuration string, split on ';' and then '=';
            // "DSN=x;UID=JOE;PWD=abc" gives JOE and abc. Parts without '=' are skipped, a missing
            // key leaves its value empty, and a later duplicate wins. With no registration or an
            // empty configuration both stay empty.
            Username = "";
            Password = "";

            Sage.Query.Engine.DataSourceRegistry registry = new Sage.Query.Engine.DataSourceRegistry();

            if (registry == null)
            {
                Username = "";
                Password = "";
                return;
            }
            Sage.Query.Engine.RegisteredDataSource ds = registry.GetRegistered("SageLine50v13");
            if ((ds == null) || (ds.Configuration == null) || (ds.Configuration.ToString() == ""))
            {
                Username = "";
                Password = "";
                return;
            }
            string configuration = ds.Configuration.ToString();
            string[] splits = configuration.Split(';');
            foreach (string split in splits)
            {
                string[] keyValue = split.Split('=');
                if (keyValue.Length < 2) continue;
                if (keyValue[0] == "UID") Username = keyValue[1];
                if (keyValue[0] == "PWD") Password = keyValue[1];
            }
        }

        /// <summary>
        /// Enables or disables every control placed directly on the form, list and text boxes
        /// included, so nothing can change while a batch runs.
        /// </summary>
        private void DisableChildren(bool disable)
        {
            foreach (Control control in this.Controls)
            {
                control.Enabled = !disable;
            }
        }

        /// <summary>
        /// This event is called to convert the checked reports in the list.
        /// </summary>
        private void cmdConvert_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;

            // Credentials are taken in this order: a /U argument with its /P, then the registered
            // data source, then the two text boxes. The fields are kept, so later clicks reuse the
            // first credentials and ignore edits to the boxes.
            if (_Username == "")
            {
                GetCredentials(out _Username, out _Password);
            }
            if (_Username == "")
            {
                _Username = txtUsername.Text;
                _Password = txtPassword.Text;
            }
            DisableChildren(true);

            // EnterUsernamePassword runs on its own thread during the batch, but only when a
            // username is known; after the loop it is stopped and joined if still running.
            Password pw = new Password(_Username, _Password);
            Thread pwThread = new Thread(new ThreadStart(pw.EnterUsernamePassword));

            if (_Username != "")
            {
                pwThread.Start();
            }

            // Counted once; replaced items are checked again below, so CheckedItems[i] and
            // CheckedIndices[i] stay aligned by position.
            int numChecks = reportList.CheckedItems.Count;

            // Both files are appended in the selected folder, not in each report's folder; each
            // checked report adds one log line, and one CSV row if its file exists.
            using (TextWriter ReportTypeFile = new StreamWriter(txtPath.Text + "\\ReportType.csv", true))
            {
                using (TextWriter errWriter = new StreamWriter(txtPath.Text + "\\Convert.log", true))
                {

                    for (int i = 0; i < numChecks; i++)
                    {
                        string path = reportList.CheckedItems[i].ToString();

                        // A converted entry holds "Converted: " plus its path, 11 characters, so
                        // stripping it lets the item be converted again. Other messages are left
                        // whole, fail File.Exists, and come back as "Unable to find report file".
                        if (path.StartsWith("Converted: "))
                        {
                            path = path.Substring(11);
                        }

                        // A file that is gone gets no row, and DoConvert reports it.
                        if (File.Exists(path))
                            OutputReportType(ReportTypeFile, path);

                        string result = DoConvert(path, _Username, _Password);
                        int index = reportList.CheckedIndices[i];
                        // Shows DoConvert's message in place of the path and selects it, so the
                        // list tracks progress.
                        reportList.Items[index] = result;
                        // Mono drops the check of a replaced item, which would shift the checked list.
                        reportList.SetItemChecked(index, true);
                        reportList.SetSelected(index, true);
                        errWriter.WriteLine(result);
                        // Lets the list repaint between reports, since the loop runs on the UI
                        // thread.
                        Application.DoEvents();
                    }
                }
            }
            if (pwThread.ThreadState == ThreadState.Running)
            {
                pw.Stop();
                pwThread.Join();
            }
            DisableChildren(false);
            this.Cursor = Cursors.Default;

        }

        /// <summary>
        /// Appends "directory,name,type", where type is the byte at offset 8 of the file, or -1
        /// when the file is shorter. Example: C:\R\a.srt whose ninth byte is 3 writes "C:\R,a,3".
        /// </summary>
        private void OutputReportType(TextWriter ReportTypeFile, string path)
        {
            int reportType;
            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                fileStream.Seek(8, SeekOrigin.Begin);
                reportType = fileStream.ReadByte();
            }

            ReportTypeFile.WriteLine("{1},{0},{2}",
                                          Path.GetFileNameWithoutExtension(path),
                                          Path.GetDirectoryName(path),
                                          reportType);

        }

        private void cmdBrowse_Click(object sender, EventArgs e)
        {
            // The dialog opens at the current path; a cancel keeps the path, but the list is still
            // rebuilt.
            rootFolder.SelectedPath = txtPath.Text;
            rootFolder.Description = "Select the root of the tree in which you want to convert reports";
            if (DialogResult.Cancel != rootFolder.ShowDialog())
            {
                txtPath.Text = rootFolder.SelectedPath;
            }
            UpdateList();
        }

        private void cmdLastCompany_Click(object sender, EventArgs e)
        {
            // Reads LastDataPath from section SG50 of the named ini file, up to 255 characters. A
            // missing value gives an empty path, which UpdateList ignores, so the old list stays.
            StringBuilder sb = new StringBuilder(255);

            // Retrieve the value
            GetPrivateProfileString("SG50", "LastDataPath", "", sb, 255, "Sage.ini");

            txtPath.Text = sb.ToString();
            UpdateList();
        }

        private void cmdProgramPath_Click(object sender, EventArgs e)
        {
            // Uses the default value of the machine-wide key; when the key is absent the path is
            // unchanged and the list is rebuilt from it.
            Microsoft.Win32.RegistryKey programPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Sage\\Line 50\\LastInstallPath");
            if (programPath != null)
            {
                txtPath.Text = programPath.GetValue("").ToString();
                programPath.Close();
            }
            UpdateList();
        }

        private void UpdateList()
        {
            // Rebuilds only when the path names an existing folder; otherwise the old entries
            // stay. Every path source and the recursion checkbox come through here.
            if (Directory.Exists(txtPath.Text))
            {
                this.Cursor = Cursors.WaitCursor;
                reportList.BeginUpdate();
                reportList.Items.Clear();
                AddFiles(txtPath.Text);
                reportList.EndUpdate();
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Adds full paths for the five extensions, grouped in this order. When the checkbox is set
        /// it then descends into subfolders, skipping any whose path ends with DEMODATA in any
        /// letter case.
        /// </summary>
        private void AddFiles(string path)
        {
            // Reports/Templates/Forms/Letters/Labels
            string[] files = Directory.GetFiles(path, "*.srt");
            foreach (string s in files)
            {
                reportList.Items.Add(s);
            }
            // Free Form reports
            files = Directory.GetFiles(path, "*.sly");
            foreach (string s in files)
            {
                reportList.Items.Add(s);
            }

            files = Directory.GetFiles(path, "*.slt");
            foreach (string s in files)
            {
                reportList.Items.Add(s);
            }
            files = Directory.GetFiles(path, "*.slb");
            foreach (string s in files)
            {
                reportList.Items.Add(s);
            }
            files = Directory.GetFiles(path, "*.stm");
            foreach (string s in files)
            {
                reportList.Items.Add(s);
            }

            // Directories
            if (chkRecursive.Checked)
            {
                string[] directories = Directory.GetDirectories(path);
                foreach (string s in directories)
                {
                    // Exclude demo reports
                    if (!s.ToUpper().EndsWith("DEMODATA"))
                    {
                        AddFiles(s);
                    }
                }
            }
        }

        private void chkRecursive_CheckedChanged(object sender, EventArgs e)
        {
            UpdateList();
        }

        private void cmdSelectAll_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            // BeginUpdate holds repainting until every item has been changed.
            reportList.BeginUpdate();
            for (int i = 0; i < reportList.Items.Count; i++)
            {
                reportList.SetItemChecked(i, true);
            }
            reportList.EndUpdate();
            this.Cursor = Cursors.Default;
        }

        private void cmdNone_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            reportList.BeginUpdate();
            for (int i = 0; i < reportList.Items.Count; i++)
            {
                reportList.SetItemChecked(i, false);
            }
            reportList.EndUpdate();
            this.Cursor = Cursors.Default;
        }

        private void cmdSwap_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            reportList.BeginUpdate();
            for (int i = 0; i < reportList.Items.Count; i++)
            {
                // Inverts each item's check on its own, so checked and unchecked swap.
                reportList.SetItemChecked(i, !reportList.GetItemChecked(i));
            }
            reportList.EndUpdate();
            this.Cursor = Cursors.Default;
        }

        private void txtPath_TextChanged(object sender, EventArgs e)
        {
            // Only starts the timer; the rescan waits for timer1_Tick, so typing doesn't rescan
            // the folder on each keystroke.
            timer1.Start();
        }

        private void ReportConverter_Load(object sender, EventArgs e)
        {

        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Stopping first means each start gives exactly one rescan.
            timer1.Stop();
            UpdateList();
        }

        private void RunConverts_DoWork(object sender, DoWorkEventArgs e)
        {
            foreach (string path in _args)
            {
                // Skips /U and /P entries and files whose extension is exactly ".scc". Each result
                // reaches the UI thread as the progress report's state, and the progress value is
                // always 0.
                if ((!path.StartsWith("/U")) && (!path.StartsWith("/P")) && (Path.GetExtension(path) != ".scc"))
                {
                    RunConverts.ReportProgress(0, DoConvert(path, _Username, _Password));
                }
            }
        }

        private SingleProgress _ProgressWin;
        /// <summary>
        /// Set only in command-line mode by the constructor; RunConverts_ProgressChanged writes
        /// each result to it.
        /// </summary>
        TextWriter _errWriter;

        private void RunConverts_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Closed through Invoke on the progress window's thread. Setting its result ends
            // ShowDialog in the constructor; Mono ignores Close while a message box disables it.
            MethodInvoker ProgressCloser = new MethodInvoker(delegate { _ProgressWin.DialogResult = DialogResult.OK; });
            _ProgressWin.Invoke(ProgressCloser);
        }

        private void RunConverts_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // One log line and one message box per converted argument.
            _errWriter.WriteLine(e.UserState);
            MessageBox.Show(this, (string)e.UserState);
        }
    }

}
