/*
 * Runs a repair window that first rolls back files in the installation directory and, if that
 * fails, downloads into a folder and starts the aulauncher.exe found there once its signature
 * checks out. Every step goes through SetApplicationState, which stores the state and calls
 * UpdateView; UpdateView either redraws labels and buttons for that state or, in silent and auto
 * runs, starts the next step itself. Rollback and download run on worker threads and reach the UI
 * through Invoke or BeginInvoke. The Yes and No buttons choose their action from the current
 * state, and command-line switches read in the constructor decide how much the user is asked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using appupdatercommon.utilities;
using appupdater.uicontrols;

namespace valrorel
{
    public sealed partial class Form1 : Form
    {
        /// <summary>
        /// Current step of the repair; written only through SetApplicationState and read by
        /// UpdateView and both button handlers to choose what to do.
        /// </summary>
        private ApplicationState state;
        /// <summary>
        /// Started at the end of the constructor and closed in OnClosing.
        /// </summary>
        private readonly PipeMELDANIXIsRunning pipe = new PipeMELDANIXIsRunning();
        private readonly ResourceManager resources;
        private readonly RollbackUtility rollBackUtil = new RollbackUtility();
        /// <summary>
        /// Download errors collected over the whole run; it is never cleared, so once it holds an
        /// entry every later download stops before starting a launcher.
        /// </summary>
        private List<String> errors = new List<String>();
        // Each download and each cancel takes the next number, so a download that ends after a
        // cancel finds a newer number and leaves its result unused.
        private volatile int downloadNumber;
        readonly HighContrastManager hcm = new HighContrastManager();
        FontFamily NormalFontFamily;
        FontFamily HeaderFontFamily;
        /// <summary>
        /// Set by -st: the window is made invisible and UpdateView takes each step without showing
        /// prompts.
        /// </summary>
        readonly bool silentRun;
        /// <summary>
        /// Set by -repairautorun: a rollback starts without asking, and so does a needed download
        /// unless showDownloadRequired is set.
        /// </summary>
        readonly bool autoRun;

        private readonly bool showDownloadRequired;

        /// <summary>
        /// True only between a left press inside the header area and the next button release.
        /// </summary>
        private bool _dragging = false;
        private Point _dragStartPoint = new Point(0, 0);
        private Point _formDragStartPoint = new Point(0, 0);
        /// <summary>
        /// Area at the top of the form, in pixels, where a left-button press starts a window drag.
        /// </summary>
        private readonly Rectangle _headerRectangle = new Rectangle(0, 0, 585, 60);
        /// <summary>
        /// Reads the command-line switches, applies skin settings from the resource manager to
        /// labels, panels, buttons and progress bar, wires rollback progress to the bar and starts
        /// the pipe. No repair step runs here; the first one starts from Form1_Shown.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            resources = new ResourceManager();

            string[] args = Environment.GetCommandLineArgs();
            // Index 0 is the executable path, which does not match any switch.
            foreach (String arg in args)
            {
                // Switches are matched exactly. The loop stops at -st, so switches after it are
                // not read: "-st -repairautorun" leaves autoRun false, while "-repairautorun -st"
                // sets both.
                if (arg == "-st")
                {
                    // Opacity 0 keeps the window invisible while it still handles its messages and
                    // events.
                    Opacity = 0;
                    silentRun = true;

                    Logger.Instance.Info("Running from a scheduled task. Not showing window.");
                    break;
                }
                else if (arg == "-repairautorun")
                {
                    autoRun = true;
                }
                else if (arg == "-showDownloadRequired")
                {
                    showDownloadRequired = true;
                }
            }
            if (appupdatercommon.utilities.ResourceManager.IsRTLLanguage)
            {
                RightToLeft = RightToLeft.Yes;
                RightToLeftLayout = true;
            }


            // Both families start from the same installed font; with custom fonts enabled each is
            // replaced by its own file. If the header font fails after the normal one loaded, the
            // normal font stays custom and the header keeps the installed one.
            NormalFontFamily = LookAndFeelManager.FindInstalledFontFamily(resources.GetSetting("font.family"));
            HeaderFontFamily = LookAndFeelManager.FindInstalledFontFamily(resources.GetSetting("font.family"));
            if (resources.GetSettingAsBool("use.custom.fonts"))
            {
                try
                {
                    NormalFontFamily = LookAndFeelManager.LoadCustomFont(resources.GetSetting("font.normal"));
                    HeaderFontFamily = LookAndFeelManager.LoadCustomFont(resources.GetSetting("font.header"));
                }
                catch (Exception ex)
                {
                    Program.LogGlobalException("Could not load custom fonts", ex);
                }
            }

            TitleLabel.Text = Text = resources.GetString("utility.title");
            // A null family leaves the designer font in place.
            if (HeaderFontFamily != null)
            {
                TitleLabel.Font = LookAndFeelManager.CreateFont(HeaderFontFamily, resources.GetSetting("title.font.size"));
            }
            TitleLabel.ForeColor = LookAndFeelManager.ColorFromString(resources.GetSetting("text.color.header"));

            if (NormalFontFamily != null)
            {
                MessageLabel.Font = YesButton.Font = NoButton.Font = LookAndFeelManager.CreateFont(NormalFontFamily, resources.GetSetting("text.font.size"));
            }
            MessageLabel.ForeColor = LookAndFeelManager.ColorFromString(resources.GetSetting("text.color.normal"));

            HeaderPanel.BackgroundImage = ImageUtil.LoadImageFromFile(resources.GetSetting("header.background.image"));
            HeaderPanel.BackgroundImageLayout = ImageLayout.Stretch;
            FooterPanel.BackgroundImage = ImageUtil.LoadImageFromFile(resources.GetSetting("footer.background.image"));
            FooterPanel.BackgroundImageLayout = ImageLayout.Stretch;
            BodyPanel.BackgroundImage = ImageUtil.LoadImageFromFile(resources.GetSetting("body.background.image"));
            BodyPanel.BackgroundImageLayout = ImageLayout.Stretch;
            IconImage.Image = ImageUtil.LoadImageFromFile(resources.GetSetting("icon.image"));

            // The form has no border, so the header panel and title label take the mouse events
            // that move the window.
            AddMouseDragControls(HeaderPanel);
            AddMouseDragControls(TitleLabel);

            SetButtonStyle(YesButton);
            SetButtonStyle(NoButton);

            int barHeight;

            // A missing or unreadable height keeps the default of 24.
            if (!int.TryParse(resources.GetSetting("skin.progress.height"), out barHeight))
            {
                barHeight = 24;
            }

            pBar.Height = barHeight;
            pBar.CustomRender = resources.GetSettingAsBool("skin.progress");
            pBar.ProgressColor = LookAndFeelManager.ColorFromString(resources.GetSetting("skin.progress.forecolor"));
            pBar.Background = LookAndFeelManager.ColorFromString(resources.GetSetting("skin.progress.backcolor"));

            // Rollback progress events feed the bar as a percentage through UpDateProgressBar.
            rollBackUtil.Update += UpDateProgressBar;
            hcm.DisplayColorScheme(this);

            pipe.StartAsync();
        }

        /// <summary>
        /// Every state change goes through here, so the log and the view follow the stored state;
        /// it may be called from a worker thread.
        /// </summary>
        private void SetApplicationState(ApplicationState appState)
        {
            state = appState;
            Logger.Instance.Info("Application state: " + appState);
            UpdateView();
        }

        private void UpdateView()
        {
            // In a silent run nothing is shown, so each state that waits for a choice takes the
            // step the Yes button would take, and the reboot and error states just close. This
            // branch returns before the marshaling check, so the steps start on whatever thread
            // called it; RollBackAsync and DownloadAsync handle either thread.
            if (silentRun)
            {
                switch (state)
                {
                    case ApplicationState.RollbackRequired:
                    case ApplicationState.RepairCancelled:
                        RollBackAsync();
                        break;

                    case ApplicationState.RebootRequired:
                        close(null);
                        break;

                    case ApplicationState.DownloadRequired:
                    case ApplicationState.DownloadCancelled:
                        DownloadAsync();
                        break;

                    case ApplicationState.Error:
                        close(null);
                        break;
                    // In-progress states need no action here; their worker threads set the next
                    // state.
                    default:
                        break;
                }
                return;
            }

            // Off the UI thread the call is posted with BeginInvoke, so a worker calling
            // SetApplicationState does not wait for the redraw.
            if (InvokeRequired)
            {
                BeginInvoke(new AsyncInvokeDelegate(UpdateView), null);
                return;
            }

            switch (state)
            {
                case ApplicationState.RollbackRequired:
                    // With -repairautorun the rollback starts at once and no prompt is shown.
                    if (autoRun)
                    {
                        RollBackAsync();
                    }
                    else
                    {
                        MessageLabel.Text = resources.GetString("message.repair.required");
                        NoButton.Text = resources.GetString("button.later");
                        YesButton.Enabled = true;
                        YesButton.Visible = true;
                        YesButton.Text = resources.GetString("button.repair");
                        pBar.Visible = false;
                    }
                    break;
                case ApplicationState.RollbackInProgress:
                    MessageLabel.Text = resources.GetString("message.rollback.in.progress");
                    NoButton.Text = resources.GetString("button.cancel");
                    YesButton.Enabled = false;
                    YesButton.Visible = false;
                    pBar.Visible = true;
                    // Rollback reports file counts, so its bar is continuous; the download reports
                    // none and uses Marquee below.
                    pBar.Style = ProgressBarStyle.Continuous;
                    break;
                case ApplicationState.RebootRequired:
                    MessageLabel.Text = resources.GetString("message.reboot.required");
                    NoButton.Text = resources.GetString("button.exit");
                    YesButton.Enabled = true;
                    YesButton.Visible = true;
                    YesButton.Text = resources.GetString("button.reboot");
                    pBar.Visible = false;
                    break;
                case ApplicationState.RepairCancelled:
                    MessageLabel.Text = resources.GetString("message.repair.canceled");
                    NoButton.Text = resources.GetString("button.exit");
                    YesButton.Enabled = true;
                    YesButton.Visible = true;
                    YesButton.Text = resources.GetString("button.repair");
                    pBar.Visible = false;
                    break;
                case ApplicationState.DownloadRequired:
                    //If download required in maintenance mode (autolaunched), download itself without asking user
                    if (autoRun && !showDownloadRequired)
                    {
                        DownloadAsync();
                    }
                    else
                    {
                        MessageLabel.Text = resources.GetString("message.download.required");
                        NoButton.Text = resources.GetString("button.cancel");
                        YesButton.Enabled = true;
                        YesButton.Visible = true;
                        YesButton.Text = resources.GetString("button.download");
                        pBar.Visible = false;
                    }

                    break;
                case ApplicationState.DownloadInProgress:
                    MessageLabel.Text = resources.GetString("message.download.in.progress");
                    NoButton.Text = resources.GetString("button.cancel");
                    YesButton.Enabled = false;
                    YesButton.Visible = false;
                    pBar.Visible = true;
                    pBar.Style = ProgressBarStyle.Marquee;
                    break;
                case ApplicationState.DownloadCancelled:
                    MessageLabel.Text = resources.GetString("message.download.canceled");
                    NoButton.Text = resources.GetString("button.exit");
                    YesButton.Enabled = true;
                    YesButton.Visible = true;
                    YesButton.Text = resources.GetString("button.reinstall");
                    pBar.Visible = false;
                    break;
                case ApplicationState.Error:
                    // The error text holds a link, so the plain message label is swapped for a
                    // LinkLabel.
                    CreateLinkLabelForError();
                    NoButton.Text = resources.GetString("button.exit");
                    YesButton.Enabled = false;
                    YesButton.Visible = false;
                    pBar.Visible = false;
                    break;
            }

            // Passing true repaints the child controls as well.
            Invalidate(true);
        }

        /// <summary>
        /// Builds a LinkLabel from the download error message with its {url} placeholder filled by
        /// the manual download URL, and puts it in the message label's cell spanning both body
        /// rows, over the progress bar's row. The link starts at the placeholder's index taken
        /// before the replace, which is where the URL begins afterwards: for "Get it at {url}." and
        /// a 10-character URL the link covers characters 10 to 19.
        /// </summary>
        private void CreateLinkLabelForError()
        {
            string msg = resources.GetString("message.download.error");
            LinkLabel errorLink = new LinkLabel()
            {
                Anchor = AnchorStyles.Left,
                AutoSize = true,
                Location = new Point(118, 47),
                Margin = new Padding(10, 0, 10, 0),
                MaximumSize = new Size(447, 0),
                Name = "MessageLabel",
                Size = new Size(50, 13),
                TabIndex = 2,
                TextAlign = ContentAlignment.BottomLeft,
                Font = MessageLabel.Font,
                ForeColor = MessageLabel.ForeColor,
                LinkColor = LookAndFeelManager.ColorFromString(resources.GetSetting("link.color"))
            };

            string url = resources.GetSetting("manual.download.url");
            int startIndex = msg.IndexOf("{url}");
            msg = msg.Replace("{url}", url);
            errorLink.Text = msg;

            LinkLabel.Link link = new LinkLabel.Link(startIndex, url.Length, url);
            errorLink.Links.Add(link);
            errorLink.LinkClicked += errorLink_LinkClicked;

            BodyPanel.Controls.Remove(MessageLabel);
            BodyPanel.Controls.Add(errorLink, 1, 0);
            BodyPanel.SetRowSpan(errorLink, 2);
        }

        private static void errorLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The URL stored as the link's data is handed to Process.Start.
            Process.Start(new ProcessStartInfo(e.Link.LinkData.ToString()));
        }

        /// <summary>
        /// The first state is set only once the form is shown, so the prompt or the silent rollback
        /// starts after the window exists.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            if (ShouldRun())
                SetApplicationState(ApplicationState.RollbackRequired);
        }

        /// <summary>
        /// Returns true when no reboot marker is found, including when the key cannot be opened;
        /// otherwise it sets RebootRequired itself and returns false.
        /// </summary>
        private bool ShouldRun()
        {
            // A "MELDANIXRollBackDNR" value under RunOnce means a reboot is still pending. In that
            // case the tool asks for a reboot and does not roll back again.
            RegistryReader reader = RegistryReader.Open(Registry.Hive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce");
            object value = reader?.Read<object>("MELDANIXRollBackDNR", null);
            if (value == null)
            {
                return true;
            }
            SetApplicationState(ApplicationState.RebootRequired);
            return false;
        }

        /// <summary>
        /// InvokeRequired is true on a worker thread, so a call from there runs RollBack at once on
        /// that thread, while a call from the UI thread, such as the Yes button, queues it to the
        /// thread pool. Either way the rollback does not run on the UI thread.
        /// </summary>
        private void RollBackAsync()
        {
            if (InvokeRequired)
            {
                Logger.Instance.Info("Start Rollback");
                RollBack();
                return;
            }

            ThreadPool.QueueUserWorkItem(obj => RollBack());
        }

        /// <summary>
        /// Same thread rule as RollBackAsync, applied to the download.
        /// </summary>
        private void DownloadAsync()
        {
            if (InvokeRequired)
            {
                Logger.Instance.Info("Start Download");
                HandleRepairFailure();
                return;
            }

            ThreadPool.QueueUserWorkItem(obj => HandleRepairFailure());
        }

        /// <summary>
        /// Closes the pipe object, then connects as a client to the pipe of that name and sends
        /// "close" before the normal closing runs.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            Logger.Instance.Info("Closing window.");
            pipe.Close();
            NamedPipeClient client = new NamedPipeClient(@"\\.\pipe\PipeMELDANIXIsRunning");
            client.ConnectToPipe();
            client.WritePipe("close");
            client.DisconnectPipe();
            base.OnClosing(e);
        }

        private delegate void AsyncInvokeDelegate();

        public delegate void InvokeDelegate(object arg);

        /// <summary>
        /// Ignores anything that is not a boxed int. From a worker thread it calls itself again
        /// through Invoke, which waits until the UI thread has set the value.
        /// </summary>
        private void setProgressBarValue(object value)
        {
            if (!(value is int))
                return;

            if (InvokeRequired)
            {
                Invoke(new InvokeDelegate(setProgressBarValue), value);
            }
            else
            {
                pBar.Value = (int)value;
            }
        }

        /// <summary>
        /// Turns file counts into a percentage: 3 of 12 files gives (int)(100 * 0.25) = 25. The
        /// division is done in double so it is not cut to zero by integer division.
        /// </summary>
        private void UpDateProgressBar(int numFilesRolledBack, int startingFileCount)
        {
            setProgressBarValue((int)(100 * ((double)numFilesRolledBack / startingFileCount)));
        }

        /// <summary>
        /// Worker threads close the form through a blocking Invoke; the object argument is there
        /// only to fit InvokeDelegate.
        /// </summary>
        private void close(object arg)
        {

            if (InvokeRequired)
            {
                Invoke(new InvokeDelegate(close), arg);
            }
            else
            {
                Close();
            }
        }


        /// <summary>
        /// Applies colors, cursor and the five state images from settings. The button takes the
        /// normal image's size, then is widened to at least 1.25 times its text width: text 80
        /// pixels wide needs 100, so a 90-pixel button grows to 100.
        /// </summary>
        private void SetButtonStyle(DSmartButton button)
        {
            button.ForeColor = LookAndFeelManager.ColorFromString(resources.GetSetting("button.forecolor"));
            button.PressedForeColor = LookAndFeelManager.ColorFromString(resources.GetSetting("button.forecolor.pressed"));
            button.Cursor = Cursors.Hand;

            button.NormalImage = ImageUtil.LoadImageFromFile(resources.GetSetting("button.background.normal"));
            button.HoverImage = ImageUtil.LoadImageFromFile(resources.GetSetting("button.background.hover"));
            button.FocusImage = ImageUtil.LoadImageFromFile(resources.GetSetting("button.background.focus"));
            button.DownImage = ImageUtil.LoadImageFromFile(resources.GetSetting("button.background.down"));
            button.DisabledImage = ImageUtil.LoadImageFromFile(resources.GetSetting("button.background.disabled"));
            if (button.NormalImage != null)
            {
                button.Size = button.NormalImage.Size;
            }
            int buttonWidth = (int)(button.GetTextWidth() * 1.25f);
            if (button.Width < buttonWidth)
            {
                button.Width = buttonWidth;
            }
        }

        /// <summary>
        /// Runs on a worker thread. The database journal in the installation directory is cleaned
        /// first, and files are rolled back only if that worked.
        /// </summary>
        private void RollBack()
        {
            SetApplicationState(ApplicationState.RollbackInProgress);
            string scratchFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PCDr\\tempRollBack";
            bool success = rollBackUtil.CleanDbJournal(Program.InstallationDirectory);
            if (success)
            {
                // The first three characters of the installation path are passed, which for a path
                // such as C:\Program Files\... is the drive root C:\.
                success = rollBackUtil.RollBack(scratchFolder, Program.InstallationDirectory.Substring(0, 3));
            }
            // Cancellation wins over the result: a cancelled run gives RepairCancelled whether or
            // not it succeeded, a failed run that was not cancelled gives DownloadRequired, and
            // only an uncancelled success reaches the launcher restart.
            if (!success && !rollBackUtil.WasCancelled())
            {
                Logger.Instance.Info("Rollback unsuccessful.");
                SetApplicationState(ApplicationState.DownloadRequired);
            }
            else if (rollBackUtil.WasCancelled())
            {
                SetApplicationState(ApplicationState.RepairCancelled);
            }
            else
            {
                Logger.Instance.Info("RollBack successful.");
                // After a good rollback the launcher is restarted with this tool's own arguments,
                // minus the argument at index 0 (the executable path), and with any argument that
                // holds a space in quotes. "-repairautorun" and "-showDownloadRequired" are
                // removed, so "-st -repairautorun" becomes "-st " for the launcher.
                if (!Environment.CommandLine.Contains("-noautolaunch"))
                {
                    string cmdArgs = "";
                    var args = Environment.GetCommandLineArgs();

                    for (int i = 1; i < args.Length; i++)
                    {
                        if (!String.IsNullOrEmpty(cmdArgs))
                        {
                            cmdArgs += " ";
                        }
                        cmdArgs += args[i].Contains(" ") ? "\"" + args[i] + "\"" : args[i];
                    }

                    Logger.Instance.Info("Launching uaclauncher with args " + cmdArgs);

                    string launcherArgs = cmdArgs.Replace("-repairautorun", "");

                    RollbackUtility.StartProcess(Program.InstallationDirectory, "uaclauncher.exe", launcherArgs.Replace("-showDownloadRequired", ""));
                }

                // The form closes after a successful rollback whether or not the launcher was
                // started; -noautolaunch anywhere in the raw command line skips the start.
                close(null);
            }
        }

        /// <summary>
        /// Runs on a worker thread and takes the next download number before anything else, so
        /// NoButton can mark it cancelled while Download is still running. Reports go to a registry
        /// key made of the rollback root and the rollback utility's next failed-install number.
        /// </summary>
        private void HandleRepairFailure()
        {
            int download = ++downloadNumber;
            SetApplicationState(ApplicationState.DownloadInProgress);
            string failedRegNoRoot = RollbackUtility.RollbackRegRoot + "\\" + rollBackUtil.nextFailedInstallRegNum;

            try
            {
                List<String> downloadErrors = new List<String>();
                string folder = DownloadAULUtility.Download(resources, ref downloadErrors);
                // A cancelled download returns here without adding its errors or changing state,
                // since the state is already DownloadCancelled.
                if (download != downloadNumber)
                {
                    return;
                }
                errors.AddRange(downloadErrors);

                // Only the first download error is stored as the fail reason. The state check
                // keeps a second report from being written once Error is already set, and a
                // failed download never goes on to check or start a launcher left in the folder.
                if (errors.Count > 0 && state != ApplicationState.Error)
                {
                    Logger.Instance.Info("Download errors.");
                    SetApplicationState(ApplicationState.Error);
                    RollbackUtility.WriteReg(failedRegNoRoot, "AULDownloadFailReason", errors[0]);
                    RollbackUtility.WriteReg(failedRegNoRoot, "AULDownloadSuccess", Boolean.FalseString);
                    return;
                }
                if (errors.Count > 0)
                {
                    return;
                }

                string aulLauncher = folder + "\\aulauncher.exe";
                // The launcher is started only if CertValidationUtility reports it signed; success
                // is written to the registry before it starts, and then this form closes.
                if (CertValidationUtility.IsSigned(aulLauncher))
                {
                    string aulArgs = "/rollbackfailed";
                    if (silentRun)
                    {
                        // A silent run passes its silence on to the launcher.
                        aulArgs += " /silent";
                    }
                    Logger.Instance.Info("Starting aulauncher.");
                    RollbackUtility.WriteReg(failedRegNoRoot, "AULDownloadSuccess", Boolean.TrueString);
                    RollbackUtility.StartProcess(folder, "aulauncher.exe", aulArgs);
                    close(null);
                }
                else
                {
                    Logger.Instance.Error("Failed to validate certificate on aulauncher.");
                    // The launcher is not started; the reason goes to the registry and the Error
                    // state shows the manual download link.
                    errors.Add("CertValidationFailed");
                    RollbackUtility.WriteReg(failedRegNoRoot, "AULDownloadFailReason", "AULauncher CertValidationFailed");
                    RollbackUtility.WriteReg(failedRegNoRoot, "AULDownloadSuccess", Boolean.FalseString);
                    SetApplicationState(ApplicationState.Error);
                }
            }
            catch (Exception e)
            {
                // An exception is recorded as the fail reason only when nothing was recorded
                // before, so an earlier download error stays the first reason.
                Program.LogGlobalException("Exception in repair fail handler", e);
                if (errors.Count == 0 && state != ApplicationState.Error)
                {
                    errors.Add(e.GetType().ToString());
                    RollbackUtility.WriteReg(failedRegNoRoot, "AULDownloadFailReason", e.GetType().ToString());
                    RollbackUtility.WriteReg(failedRegNoRoot, "AULDownloadSuccess", Boolean.FalseString);
                    SetApplicationState(ApplicationState.Error);
                }
            }
        }

        private void AddMouseDragControls(Control c)
        {
            c.MouseDown += Header_MouseDown;
            c.MouseUp += Header_MouseUp;
            c.MouseMove += Header_MouseMove;
        }

        /// <summary>
        /// A left press inside the header area records the cursor's screen position and the form's
        /// location; a left press outside it ends any drag.
        /// </summary>
        private void Header_MouseDown(object sender, MouseEventArgs e)
        {
            if (e == null || e.Button != MouseButtons.Left)
                return;
            if (HitTestTitleBar(e.X, e.Y))
            {
                _dragging = true;
                _dragStartPoint = Cursor.Position;
                _formDragStartPoint = Location;
            }
            else
            {
                _dragging = false;
            }
        }

        private void Header_MouseUp(object sender, MouseEventArgs e)
        {
            _dragging = false;
        }

        /// <summary>
        /// Moves the form by how far the cursor moved on screen since the press: form at (100,100),
        /// press at (300,120) and cursor now at (350,130) put the form at (150,110).
        /// </summary>
        private void Header_MouseMove(object sender, MouseEventArgs e)
        {
            if (e == null || e.Button != MouseButtons.Left)
                return;
            if (!_dragging)
            {
                return;
            }
            Point p = Cursor.Position;
            Location = new Point(_formDragStartPoint.X + p.X - _dragStartPoint.X, _formDragStartPoint.Y + p.Y - _dragStartPoint.Y);
        }

        /// <summary>
        /// Coordinates are those of the control that raised the event, HeaderPanel or TitleLabel.
        /// With Left and Top at 0, Width and Height serve as the right and bottom bounds, giving x
        /// from 0 to 584 and y from 0 to 59.
        /// </summary>
        private bool HitTestTitleBar(int x, int y)
        {
            return x >= _headerRectangle.Left && x < _headerRectangle.Width && y >= _headerRectangle.Top && y < _headerRectangle.Height;
        }

        /// <summary>
        /// The action depends on state; in-progress and error states do nothing, and UpdateView
        /// hides the button in them.
        /// </summary>
        private void YesButton_Click(object sender, EventArgs e)
        {
            switch (state)
            {
                case ApplicationState.RollbackRequired:
                case ApplicationState.RepairCancelled:
                    RollBackAsync();
                    break;
                case ApplicationState.RebootRequired:
                    // The reboot is asked of applauncher.exe in the installation directory, with
                    // the shutdown command line as its argument, and the form closes without
                    // waiting.
                    RollbackUtility.StartProcess(Program.InstallationDirectory, "applauncher.exe", @"%SystemRoot%\System32\shutdown.exe -r -t 0");
                    close(null);
                    break;
                case ApplicationState.DownloadRequired:
                case ApplicationState.DownloadCancelled:
                    DownloadAsync();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Any state waiting for a choice closes the form; a running rollback is asked to stop
        /// through the rollback utility, which RollBack then reports as RepairCancelled.
        /// </summary>
        private void NoButton_Click(object sender, EventArgs e)
        {
            switch (state)
            {
                case ApplicationState.RollbackRequired:
                case ApplicationState.RebootRequired:
                case ApplicationState.DownloadRequired:
                case ApplicationState.RepairCancelled:
                case ApplicationState.DownloadCancelled:
                case ApplicationState.Error:
                    close(null);
                    break;
                case ApplicationState.RollbackInProgress:
                    rollBackUtil.Cancel();
                    break;
                case ApplicationState.DownloadInProgress:
                    // The running download is told by its number that it was cancelled, and the
                    // state changes to DownloadCancelled, which shows the reinstall prompt.
                    downloadNumber++;
                    SetApplicationState(ApplicationState.DownloadCancelled);
                    break;
                default:
                    break;
            }
        }
    }
}
