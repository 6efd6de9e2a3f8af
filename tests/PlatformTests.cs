/*
 * Tests drive an ExampleApplication hosted in a Shell and check both the application's state and
 * what the shell records. The constructor loads the application into the shell, and Dispose closes
 * any form a test opened. Each test then goes through a shell entry point (Invoke, Activate, Menu,
 * Images, Windows, ApplicationUI, Unload). It asserts on the shell's recorded operations, property
 * changes, menu and window lists alongside the application's own properties.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalbeTro.Platform.DotNet;
using CalbeTroPlatformShell;
using CalbeTroPlatformUIInterfaces;
using PlatformExample;
using Xunit;

namespace Tests
{
    public class PlatformTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test gets its own shell and application
        /// and no state carries between tests.
        /// </summary>
        readonly Shell _shell = new Shell();
        readonly ExampleApplication _app = new ExampleApplication();

        public PlatformTests()
        {
            // Loading must come first: it sets the application's Site to the shell and fills the
            // menu, commands and images that every test reads.
            _shell.Load(_app);
        }

        public void Dispose()
        {
            // Window stays null unless a test invokes Open, so this check keeps Dispose from
            // failing in tests that never opened a form.
            if (_app.Window != null)
                _app.Window.Dispose();
        }

        /// <summary>
        /// Points the splash at a resource the test expects to be rejected for its size, so the
        /// SplashScreen attribute comes out null.
        /// </summary>
        class WrongSizeSplash : ExampleApplication
        {
            protected override string SplashScreen { get { return "Tests.Strip.png"; } }
        }

        /// <summary>
        /// Names a resource expected not to exist, which must also leave the attribute null rather
        /// than throw.
        /// </summary>
        class MissingSplash : ExampleApplication
        {
            protected override string SplashScreen { get { return "Tests.Missing.png"; } }
        }

        [Fact]
        public void LoadingStartsTheApplicationWithItsSplashScreen()
        {
            Assert.Same(_shell, _app.Site);
            Assert.NotEmpty(_shell.Menu.Items);
            // The accepted splash is wrapped as an ImageWrapper and must keep its 500 by 300 size.
            var splash = (ImageWrapper)_app.Attributes["SplashScreen"];
            Assert.Equal(500, splash.Width);
            Assert.Equal(300, splash.Height);
            Assert.Null(new WrongSizeSplash().Attributes["SplashScreen"]);
            Assert.Null(new MissingSplash().Attributes["SplashScreen"]);
        }

        [Fact]
        public void DescriptorsBecomeCommandsAndOptionsReachTheMenuInOrder()
        {
            // Each of the six names in CommandNames maps, in order, to one command of the listed
            // type.
            Assert.Equal(new[] { typeof(CommandButton), typeof(CommandImage), typeof(CommandLabel), typeof(CommandProgressBar), typeof(CommandWebLinkUrl), typeof(CommandWebLinkDownload) },
                ExampleApplication.CommandNames.Select(n => _app.GetCommand(n).GetType()));
            Assert.Equal(6, _app.Commands.Count);
            Assert.Null(_app.GetCommand("Missing"));
            Assert.Equal(7, _app.GetCommand("Open").HelpContext);
            Assert.Equal("&Open", ((CommandButton)_app.GetCommand("Open")).Caption);
            Assert.Equal("Ready", ((CommandLabel)_app.GetCommand("Status")).Caption);
            var progress = (CommandProgressBar)_app.GetCommand("Progress");
            Assert.Equal(10, progress.Max);
            Assert.Same(_app.GetCommand("Open"), progress.CancelCommand);
            var url = (CommandWebLinkUrl)_app.GetCommand("Help");
            Assert.Equal("help.html", url.Target);
            Assert.Equal(DALRONOWindowType.DALRONO_TYPE_WINDOW, url.Style);
            Assert.Equal("update.zip", ((CommandWebLinkDownload)_app.GetCommand("Update")).Destination);
            // The GUID-keyed attribute holds the reflected handler method: Open's is OnOpen, and
            // Status has no handler, so the lookup gives null.
            Assert.Equal("OnOpen", ((System.Reflection.MethodInfo)_app.GetCommand("Open").Attributes["{AB3042BE-2AEE-437e-B5A6-8501861BE1ED}"]).Name);
            Assert.Null(_app.GetCommand("Status").Attributes["{AB3042BE-2AEE-437e-B5A6-8501861BE1ED}"]);

            // The top-level menu holds five options in this order, and Update appears only as a
            // child of Help.
            Assert.Equal(new[] { "Open", "Help", "Status", "Progress", "Logo" }, _shell.Menu.Items.Select(o => o.Command.Name));
            Option help = _shell.Menu.Items[1];
            Assert.True(help.BeginGroup);
            Assert.Equal(80, help.Width);
            // Help keeps a height of -1 while Status has 20, so height is set per option rather
            // than shared.
            Assert.Equal(-1, help.Height);
            Assert.Equal(new[] { "Update" }, help.Items.Select(o => o.Command.Name));
            Assert.Equal(20, _shell.Menu.Items[2].Height);
            Assert.False(_shell.Menu.Items[2].BeginGroup);
        }

        [Fact]
        public void ImageStripsFromAFileAResourceAndAStreamGiveOneSquareImagePerCommand()
        {
            // After Load, images are keyed by the same names in the same order, each 16 by 16.
            Assert.Equal(ExampleApplication.CommandNames, _shell.Images.ByCommand.Keys);
            Assert.All(_shell.Images.ByCommand.Values, image => Assert.Equal(new Size(16, 16), image.Size));
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Commands.png");
            // Clearing before each reload makes the count of six come only from the file or stream
            // load that follows.
            _shell.Images.ByCommand.Clear();
            _app.LoadImages(file);
            Assert.Equal(6, _shell.Images.ByCommand.Count);
            _shell.Images.ByCommand.Clear();
            using (var stream = new MemoryStream(File.ReadAllBytes(file)))
                _app.LoadImages(stream);
            Assert.Equal(6, _shell.Images.ByCommand.Count);
        }

        [Fact]
        public void InvokingACommandNotifiesTheShellFirstWhichMayCancel()
        {
            // The shell logs the operation before the handler runs, and Invoke returns the
            // handler's result.
            Assert.Equal("Opened by Open with 0 attributes", _shell.Invoke("Open"));
            Assert.Equal(new[] { "DALRONO_OPERATION_COMMAND:Open" }, _shell.UI.Operations);
            // The form is disposed and nulled so a cancelled invoke can be seen to create no new
            // window.
            _app.Window.Dispose();
            _app.Window = null;
            _shell.UI.CancelOperations = true;
            Assert.Null(_shell.Invoke("Open"));
            Assert.Null(_app.Window);
            // A cancelled operation is still logged, raising the count to two, but the handler
            // never runs.
            Assert.Equal(2, _shell.UI.Operations.Count);
            // Status has no handler, so invoking it returns null.
            Assert.Null(_shell.Invoke("Status"));
        }

        [Fact]
        public void AShownWindowStaysInTheWindowManagerUntilItsFormCloses()
        {
            _shell.Invoke("Open");
            // Single also asserts that exactly one window was registered.
            ISBDWindow window = _shell.Windows.Items.Single();
            Assert.Equal(_app.Window.Handle, window.hWnd);
            Assert.True(_app.Window.Visible);
            // Closing the form removes its entry and zeroes the hWnd of the wrapper the test still
            // holds.
            _app.Window.Close();
            Assert.Empty(_shell.Windows.Items);
            Assert.Equal(IntPtr.Zero, window.hWnd);
        }

        [Fact]
        public void AKeyMessageForAFormOfTheApplicationGoesToWinForms()
        {
            _shell.Invoke("Open");
            // A Return key message aimed at the form's handle is handled by WinForms and counted
            // once in Accepted.
            var enter = new tagSBDMSG { hWnd = _app.Window.Handle, message = 0x100, wParam = (uint)Keys.Return };
            Assert.True(_shell.ApplicationUI.PreTranslateMessage(ref enter));
            Assert.Equal(1, _app.Accepted);
            // This handle belongs to no form of the application, so PreTranslateMessage returns
            // false.
            var other = new tagSBDMSG { hWnd = new IntPtr(0x7777), message = 0x100, wParam = (uint)Keys.Return };
            Assert.False(_shell.ApplicationUI.PreTranslateMessage(ref other));
        }

        [Fact]
        public void TheTitleReachesTheShellsWindowOnlyWhileActive()
        {
            _shell.Activate();
            Assert.True(_app.Active);
            Assert.Equal("Example Application", _shell.Caption);
            // While the application is active, each title change is copied to the shell's caption.
            _app.WindowTitle = "Sales";
            Assert.Equal("Sales", _shell.Caption);
            _shell.Deactivate();
            _app.WindowTitle = "Purchases";
            // After Deactivate the application keeps its new title, but the caption keeps the last
            // value set while active.
            Assert.Equal("Sales", _shell.Caption);
            Assert.Equal("Purchases", _app.WindowTitle);
        }

        [Fact]
        public void PropertyChangesNotifyTheShellWithThePropertysId()
        {
            ((CommandButton)_app.GetCommand("Open")).Caption = "&Open...";
            // Each setter reports "name:id" in the order of the sets. Enabled reports 6 here,
            // while the type-specific properties report 101, 104, 110 and 113.
            _app.GetCommand("Status").Enabled = false;
            ((CommandLabel)_app.GetCommand("Status")).ForeColor = 0xFF0000FF;
            ((CommandProgressBar)_app.GetCommand("Progress")).Current = 5;
            ((CommandWebLinkDownload)_app.GetCommand("Update")).Destination = "other.zip";
            Assert.Equal(new[] { "Open:101", "Status:6", "Status:104", "Progress:110", "Update:113" }, _shell.PropertyChanges);
        }

        [Fact]
        public void TheSplashPictureRendersIntoTheShellsSurfaceAndSavesToAStream()
        {
            Bitmap rendered = _shell.RenderSplash(20, 12);
            // Rendering at 20 by 12 fills that surface, and its last pixel at (19,11) is white.
            Assert.Equal(Color.White.ToArgb(), rendered.GetPixel(19, 11).ToArgb());
            // The saved bytes decode to the picture's own 500 by 300 size, not the render size.
            using (var saved = Image.FromStream(new MemoryStream(_shell.SaveSplash())))
                Assert.Equal(new Size(500, 300), saved.Size);
            // A native caller reads the size through the picture's vtable, where the width comes first.
            Assert.Equal(new[] { "get_Handle", "get_hPal", "get_Type", "get_Width", "get_Height", "Render" }, typeof(IPicture).GetMethods().Take(6).Select(m => m.Name));
        }

        [Fact]
        public void ServicesComeFromTheApplicationThenTheSiteAndShutdownCleansUp()
        {
            Assert.Same(_shell.ApplicationUI, _app.GetService(ServiceIdentifiers.ApplicationUserInterfaceService));
            Assert.Same(_shell.Images, _app.GetService(ServiceIdentifiers.ImageService));
            // An unknown identifier throws ArgumentException rather than returning null.
            Assert.Throws<ArgumentException>(() => _app.GetService(Guid.NewGuid()));
            // The application's own services reach each other through their site.
            Assert.Same(_shell.ApplicationUI, _shell.ApplicationUI.Site.GetService(ServiceIdentifiers.ApplicationUserInterfaceService));
            // The forced collection runs before Unload, so unloading is checked after a garbage
            // collection has run.
            new DotNetHelper().GCCollect();
            _shell.Unload();
            // Unload clears the site, after which even a known service identifier throws.
            Assert.Null(_app.Site);
            Assert.Throws<ArgumentException>(() => _app.GetService(ServiceIdentifiers.ImageService));
        }
    }
}
