// Example: a small application for the desktop platform, with a blank splash screen, a blank
// image strip for its commands, a command of each type and a menu of options.
using System;
using System.IO;
using System.Windows.Forms;
using CalbeTro.Platform.DotNet;
using CalbeTroPlatformInterfaces;
using CalbeTroPlatformUIInterfaces;

namespace PlatformExample
{
    /// <summary>
    /// Supplies the platform with its identity, splash resource and commands; Startup adds images
    /// and menu options once the platform has loaded it.
    /// </summary>
    public class ExampleApplication : CalbeTro.Platform.DotNet.Application
    {
        /// <summary>
        /// These names are passed with every image registration, so the images that are loaded are
        /// keyed by the same command names that the constructor creates.
        /// </summary>
        public static readonly string[] CommandNames = { "Open", "Logo", "Status", "Progress", "Help", "Update" };

        public ExampleApplication()
        {
            // CreateCommands makes each command from its descriptor and copies HelpContext 7 onto
            // Open. It resolves Progress's CancelCommand "Open" in a second pass, after every
            // command exists, so the order of this array does not matter.
            CreateCommands(new[]
            {
                new CommandDescriptor("Open", "&Open") { HelpContext = 7 },
                new CommandDescriptor("Logo") { Type = DALRONOCommandType.DALRONO_COMMAND_IMAGE },
                new CommandDescriptor("Status", "Ready") { Type = DALRONOCommandType.DALRONO_COMMAND_LABEL },
                new CommandDescriptor("Progress") { Type = DALRONOCommandType.DALRONO_COMMAND_PROGRESSBAR, Max = 10, CancelCommand = "Open" },
                new CommandDescriptor("Help", "Help") { Type = DALRONOCommandType.DALRONO_COMMAND_WEBLINK_URL, Target = "help.html", Style = DALRONOWindowType.DALRONO_TYPE_WINDOW },
                new CommandDescriptor("Update", "Update") { Type = DALRONOCommandType.DALRONO_COMMAND_WEBLINK_DOWNLOAD, Target = "update.zip", Destination = "update.zip" },
            });
        }

        /// <summary>
        /// A new Guid is built on each read, but always with the same value, so the identifier
        /// stays stable across calls.
        /// </summary>
        public override Guid Identifier { get { return new Guid("0E5B7A41-2D8C-4F93-A6B1-7C3E9D2F1A64"); } }

        public override string Name { get { return "Example Application"; } }

        protected override string SplashScreen { get { return "PlatformExample.Splash.png"; } }

        public override void Startup()
        {
            // The options below include a "Missing" child that names no command created in the
            // constructor. Width 80 and Height 20 are the only sizes set; PrintOptions shows -1 as
            // no size.
            RegisterResourceImages("PlatformExample.Commands.png", CommandNames, DALRONOImageState.DALRONO_IMAGE_NORMAL);
            ISBDMenuService menu = (ISBDMenuService)UIService.GetService(ServiceIdentifiers.MenuService);
            AddOptions(menu.Options, new[]
            {
                new OptionDescriptor("Open"),
                new OptionDescriptor("Help") { BeginGroup = true, Width = 80, Children = new[] { new OptionDescriptor("Update"), new OptionDescriptor("Missing") } },
                new OptionDescriptor("Status") { Height = 20 },
                new OptionDescriptor("Progress"),
                new OptionDescriptor("Logo"),
            });
        }

        /// <summary>
        /// Images from a file are registered in the normal state, while those from a stream go to
        /// the disabled state.
        /// </summary>
        public void LoadImages(string file) { RegisterImages(file, CommandNames, DALRONOImageState.DALRONO_IMAGE_NORMAL); }

        public void LoadImages(Stream stream) { RegisterImages(stream, CommandNames, DALRONOImageState.DALRONO_IMAGE_DISABLED); }

        /// <summary>
        /// This re-exposes the protected base method publicly so that Program can change the
        /// commands' properties.
        /// </summary>
        public new ISBDCommand GetCommand(string name) { return base.GetCommand(name); }

        /// <summary>
        /// Window is set by OnOpen, and Accepted counts the clicks on that window's OK button.
        /// </summary>
        public Form Window;
        public int Accepted;

        /// <summary>
        /// Making OK the form's AcceptButton lets an Enter key handed to the form click it. The
        /// returned text reports the invoking command's name and its attribute count.
        /// </summary>
        public object OnOpen(ISBDCommand command, ISBDAttributes attributes)
        {
            Window = new Form { Text = "Opened" };
            Button ok = new Button { Text = "OK" };
            ok.Click += delegate { Accepted++; };
            Window.Controls.Add(ok);
            Window.AcceptButton = ok;
            ShowWindow(Window, true);
            return "Opened by " + command.Name + " with " + attributes.Count + " attributes";
        }
    }
}
