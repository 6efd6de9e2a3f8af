using System;
using System.Windows.Forms;

namespace ConvertReports
{
    static class Program
    {
        /// <summary>
        /// With file arguments the form's constructor converts them and closes the form, so the
        /// window is shown only when it is still open.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            ReportConverter form = new ReportConverter(args);
            if (!form.IsDisposed)
            {
                Application.Run(form);
            }
        }
    }
}
