// Example: the stand-in shell loads the example application and prints what happens.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalbeTro.Platform.DotNet;
using CalbeTroPlatformShell;
using CalbeTroPlatformUIInterfaces;

namespace PlatformExample
{
    static class Program
    {
        /// <summary>
        /// Each option is printed with its command's name and class, plus the group, width and
        /// height only when they are set; -1 counts as unset. Children are printed one level
        /// deeper, two more spaces in.
        /// </summary>
        static void PrintOptions(System.Collections.Generic.IEnumerable<Option> options, string indent)
        {
            foreach (Option option in options)
            {
                Console.WriteLine(indent + option.Command.Name + " (" + option.Command.GetType().Name + (option.BeginGroup ? ", begins a group" : "")
                    + (option.Width != -1 ? ", width " + option.Width : "") + (option.Height != -1 ? ", height " + option.Height : "") + ")");
                PrintOptions(option.Items, indent + "  ");
            }
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment for the forms that OnOpen creates.
        /// </summary>
        [STAThread]
        static void Main()
        {
            var shell = new Shell();
            var app = new ExampleApplication();
            shell.Load(app);
            // The splash screen is read back from the application's attributes as the ImageWrapper
            // that Load put there.
            var splash = (ImageWrapper)app.Attributes["SplashScreen"];
            Console.WriteLine("Loaded " + app.Name + ", splash screen " + splash.Width + "x" + splash.Height);
            Console.WriteLine("Menu:");
            PrintOptions(shell.Menu.Items, "  ");
            Console.WriteLine("Images from the resource: " + String.Join(", ", shell.Images.ByCommand.Select(i => i.Key + " " + i.Value.Width + "x" + i.Value.Height)));
            // Clearing ByCommand before each load makes every count show only the images from that
            // source.
            shell.Images.ByCommand.Clear();
            app.LoadImages(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Commands.png"));
            Console.WriteLine("Images from the file: " + shell.Images.ByCommand.Count);
            shell.Images.ByCommand.Clear();
            using (var stream = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Commands.png")))
                app.LoadImages(stream);
            Console.WriteLine("Images from a stream: " + shell.Images.ByCommand.Count);

            // The three captions show the title before, during and after activation.
            shell.Activate();
            Console.WriteLine("Activated, caption: " + shell.Caption);
            app.WindowTitle = "Example Application - Sales";
            Console.WriteLine("Title set, caption: " + shell.Caption);
            shell.Deactivate();
            app.WindowTitle = "Example Application - Purchases";
            Console.WriteLine("Deactivated and title set, caption: " + shell.Caption);

            // Invoke runs OnOpen, which sets app.Window, so the message built below needs this
            // call to have run first.
            Console.WriteLine("Invoke Open: " + shell.Invoke("Open") + "; notified: " + String.Join(", ", shell.UI.Operations));
            Console.WriteLine("Windows in the window manager: " + shell.Windows.Items.Count);
            // The message targets the handle of the window opened by OnOpen and carries the Return
            // key code.
            var message = new tagSBDMSG { hWnd = app.Window.Handle, message = 0x100, wParam = (uint)Keys.Return };
            Console.WriteLine("Enter key handed to the form: " + shell.ApplicationUI.PreTranslateMessage(ref message) + ", accepted " + app.Accepted + " time(s)");
            app.Window.Close();
            Console.WriteLine("Form closed, windows in the window manager: " + shell.Windows.Items.Count);
            // With CancelOperations set, Invoke returns null, and "(cancelled)" is printed in its
            // place.
            shell.UI.CancelOperations = true;
            Console.WriteLine("Invoke Open with the shell cancelling: " + (shell.Invoke("Open") ?? "(cancelled)"));

            ((ISBDCommandButton)app.GetCommand("Open")).Caption = "&Open...";
            // The caption, Enabled and Current changes are each reported to the shell, which lists
            // them as command:id pairs.
            app.GetCommand("Status").Enabled = false;
            ((ISBDCommandProgressBar)app.GetCommand("Progress")).Current = 5;
            Console.WriteLine("Property changes seen by the shell (command:id): " + String.Join(", ", shell.PropertyChanges));

            Bitmap rendered = shell.RenderSplash(50, 30);
            Console.WriteLine("Splash rendered at 50x30, top-left pixel " + rendered.GetPixel(0, 0).Name);
            // The bytes from SaveSplash are decoded again to check the saved width and height; the
            // decoded image is disposed by the using block.
            using (var saved = Image.FromStream(new MemoryStream(shell.SaveSplash())))
                Console.WriteLine("Splash saved: " + saved.Width + "x" + saved.Height);

            try
            {
                // A new Guid matches no registered service. The catch expects ArgumentException,
                // the exception ServiceSite.GetService throws when its collection has no entry for
                // the identifier.
                app.GetService(Guid.NewGuid());
            }
            catch (ArgumentException)
            {
                Console.WriteLine("An unknown service is refused");
            }
            new DotNetHelper().GCCollect();
            shell.Unload();
            // The site is printed after Unload to show whether the application still holds one.
            Console.WriteLine("Unloaded, site: " + (app.Site == null ? "none" : "set"));
        }
    }
}
