using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace ConvertReports
{
    /// <summary>
    /// Answers the data source's login prompt while a batch converts: an open form of this process
    /// whose caption contains "Login" gets the user name in its first text box and the password in
    /// its password box, and is accepted with its accept button.
    /// </summary>
    public class Password
    {
        readonly string _username;
        readonly string _password;
        volatile bool _stop;

        public Password(string username, string password)
        {
            _username = username;
            _password = password;
        }

        /// <summary>
        /// Runs until Stop. It yields instead of sleeping, so that the thread stays Running, the
        /// state in which the caller stops it.
        /// </summary>
        public void EnterUsernamePassword()
        {
            DateTime next = DateTime.MinValue;
            while (!_stop)
            {
                if (DateTime.UtcNow >= next)
                {
                    next = DateTime.UtcNow.AddMilliseconds(100);
                    foreach (Form form in OpenForms())
                    {
                        try
                        {
                            // Posted, not sent, so a busy or waiting UI thread never blocks this one.
                            form.BeginInvoke(new MethodInvoker(delegate { Answer(form); }));
                        }
                        catch (InvalidOperationException)
                        {
                            // The form has no window yet, or it has just closed.
                        }
                    }
                }
                Thread.Yield();
            }
        }

        public void Stop()
        {
            _stop = true;
        }

        static List<Form> OpenForms()
        {
            List<Form> forms = new List<Form>();
            try
            {
                foreach (Form form in Application.OpenForms)
                    forms.Add(form);
            }
            catch (InvalidOperationException)
            {
                // The list changed while it was read; the next round reads it again.
            }
            return forms;
        }

        // Runs on the prompt's own thread.
        void Answer(Form form)
        {
            if (form.IsDisposed || form.Text == null || !form.Text.Contains("Login") || form.AcceptButton == null)
                return;
            TextBox user = null, password = null;
            foreach (TextBox box in TextBoxes(form))
            {
                if (box.UseSystemPasswordChar || box.PasswordChar != '\0')
                    password = password ?? box;
                else
                    user = user ?? box;
            }
            if (user != null)
                user.Text = _username;
            if (password != null)
                password.Text = _password;
            form.AcceptButton.PerformClick();
        }

        static IEnumerable<TextBox> TextBoxes(Control parent)
        {
            List<Control> controls = new List<Control>();
            foreach (Control control in parent.Controls)
                controls.Add(control);
            controls.Sort((a, b) => a.TabIndex.CompareTo(b.TabIndex));
            foreach (Control control in controls)
            {
                if (control is TextBox)
                    yield return (TextBox)control;
                foreach (TextBox inner in TextBoxes(control))
                    yield return inner;
            }
        }
    }
}
