/*
 * Shows one FileProgress row per dropped file in the spFiles stack panel inside the svFiles scroll
 * viewer, together with the user's plan name and usage. A drop passes through OnDrop to
 * HandleDroppedFiles, which limits the batch to 10 files and the rows still in progress to
 * MAX_FILES, skips names that are already uploading, and subscribes to each new row's Closing,
 * Completed and UploadError events. A DispatcherTimer removes canceled rows every 3 seconds, and
 * after each add or removal pass SetupBorders gives the upper border to the first row only. Each
 * completed upload fetches the user info again and rewrites the plan text. The panel also catches
 * the taskbar balloon's close request and opens a single centered Preferences popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.IO;
using System.Diagnostics;
using H.NotifyIcon;

namespace Uploader.Controls
{
    /// <summary>
    /// Interaction logic for UploadPanel.xaml
    /// </summary>
    public partial class UploadPanel : BaseControl
    {
        /// <summary>
        /// Upper bound on rows that are not completed, counting those already shown plus the ones
        /// being added; HandleDroppedFiles checks it once per dropped file.
        /// </summary>
        private const int MAX_FILES = 15;

        /// <summary>
        /// Set once the balloon has been asked to close; after that grid_MouseEnter no longer
        /// resets the balloon's close timer.
        /// </summary>
        private bool isClosing;
        private int InitialHeight;
        protected int FilesCompleted;
        /// <summary>
        /// True only while the pointer is over svFiles (set by its MouseEnter and MouseLeave
        /// handlers), so wheel events from the mouse listener scroll the list only then.
        /// </summary>
        protected bool shouldScroll;
        /// <summary>
        /// Stops a second Preferences popup from opening; balloon_Closing clears it when that popup
        /// raises Closing.
        /// </summary>
        private bool isPrefOpen;

        public UploadPanel()
        {
            InitializeComponent();
            Loaded += UploadPanel_Loaded;
            // Registers with the hosting TaskbarIcon so that OnBalloonClosing sees the balloon's
            // close request before it happens.
            TaskbarIcon.AddBalloonClosingHandler(this, OnBalloonClosing);

            //setup timer to remove canceled FileProgress objects (every 3 sec)
            DispatcherTimer removeCompletedTimer = new DispatcherTimer();
            removeCompletedTimer.Tick += new EventHandler(removeCompletedTimer_Tick);
            // 3000 ms. A DispatcherTimer ticks on the UI thread, so the handler can change spFiles
            // directly.
            removeCompletedTimer.Interval = new TimeSpan(0,0,0,0,3000);
            removeCompletedTimer.Start();
        }

        void m_mouseListener_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
        {

            if (!shouldScroll)
                return;

            var delta = e.Delta;
            var offset = svFiles.VerticalOffset;

            // Wheel delta is positive when scrolling up, so subtracting it moves the view toward
            // the top: a delta of 120 at offset 300 scrolls to 180.
            svFiles.ScrollToVerticalOffset(offset - delta);
        }
        
        void removeCompletedTimer_Tick(object sender, EventArgs e)
        {
            // Canceled rows are gathered first and removed afterwards, because removing from
            // spFiles.Children while enumerating it would break the enumeration.
            var fpsToRemove = new List<FileProgress>();
            foreach (var child in spFiles.Children)
            {
                var fp = child as FileProgress;
                if (fp != null && fp.IsCanceled)
                {
                    fpsToRemove.Add(fp);                    
                }
            }
            foreach (var item in fpsToRemove)
            {
                spFiles.Children.Remove(item);
            }

            // Runs again so that the row now at the top gets the upper border if the old first row
            // was removed.
            SetupBorders();
        }

        void UploadPanel_Loaded(object sender, RoutedEventArgs e)
        {
            InitialHeight = (int)Height;
        }

        private void UploadPanel_Initialized(object sender, EventArgs e)
        {
            // When both handlers run, Loaded fires after Initialized, so the Height read on Loaded
            // is the value kept, truncated to int.
            InitialHeight = (int)Height;
        }

        public int FilesInProgress
        {
            get
            {
                // Counts every row whose IsCompleted is false, whatever its other state.
                return spFiles.Children.Cast<FileProgress>().Where(x => !x.IsCompleted).Count();
            }
        }

        #region UI Bindings

        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            // cancel balloon closing - we'll do it later
            e.Handled = true;
            // Remembered so that grid_MouseEnter stops extending the balloon's lifetime once
            // closing has begun.
            isClosing = true;
        }

        /// <summary>
        /// Closes the parent popup.
        /// </summary>
        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // ... and close
            ParentPopup.IsOpen = false;
        }

        /// <summary>
        /// by entering the balloon, we reset it's timeout - 
        /// this increased UI friendlyness and matches the general 
        /// UI behavior of toast popups.
        /// </summary>
        private void grid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (isClosing) return;

            // get parent taskbar icon (if there is one) 
            // and reset the close timer. 
            TaskbarIcon tbi = TaskbarIcon.GetParentTaskbarIcon(this);
            if (tbi != null) tbi.ResetBalloonCloseTimer();
        }

        #endregion

        /// <summary>
        /// actually closes the popup once the fade-out transition completed.
        /// This is called from XAML.
        /// </summary>
        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            // The cast requires the panel's direct parent to be a Popup.
            Popup pp = (Popup)Parent;
            pp.IsOpen = false;
        }

        #region Drag

        protected override void OnDrop(DragEventArgs e)
        {
            // GetData gives null when the drag carries no file list, such as dragged text, and
            // then only the base handler runs.
            var filePaths = ((string[])e.Data.GetData(DataFormats.FileDrop));
            if (filePaths != null)
                HandleDroppedFiles(filePaths);            
            base.OnDrop(e);
        }

        protected override void OnDragOver(System.Windows.DragEventArgs e)
        {
            // Copy is offered for any dragged data; OnDrop ignores anything that is not a file
            // list.
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
            base.OnDragOver(e);
        }

        private void SetupBorders()
        {
            var i = 0;
            foreach(var fp in spFiles.Children.Cast<FileProgress>().ToList())
            {
                // Only the row at index 0 shows an upper border, so the list keeps a single top
                // border however rows are added or removed.
                if(i == 0)
                {
                    fp.ShowUpperBorder = true;
                }
                else
                {
                    fp.ShowUpperBorder = false;
                }
                i++;
            }
        }

        //check name: it should be unique
        private bool CheckName(FileInfo file)
        {
            // A name counts as taken only while a row with the same FileName has not completed.
            // file.Name has no directory part, and the string comparison is case-sensitive.
            return !spFiles.Children.Cast<FileProgress>().Any(x => (x.FileName == file.Name && !x.IsCompleted)); 
        }

        private void HandleDroppedFiles(string[] fileNames)
        {
            // Starts from the rows already in progress, so MAX_FILES limits the total shown and
            // not just this drop.
            var filesInProgress = FilesInProgress;
            
            // A drop of more than 10 paths shows one error and then goes on with the first 10.
            if (fileNames.Count() > 10)
            {
                ShowError("You can upload maximum of 10 files in time");
                fileNames = fileNames.Take(10).ToArray();
            }

            foreach (var fileName in fileNames)
            {
                //increase files number
                filesInProgress++;
                
                //show error message about maximum number of files
                if(filesInProgress > MAX_FILES)
                {
                    // Example: with 12 rows in progress and a drop of 5 files, the first 3 are
                    // added, the 4th brings the count to 16 and stops the loop with this message,
                    // and the 5th is never looked at.
                    ShowError("Maximum number of uploading files reached. Please wait for previous files to be uploaded.");
                    break;
                }

                // A duplicate name is skipped below without undoing the increment above, so it
                // still takes one slot in this drop's count.
                var fileInfo = new FileInfo(fileName);

                //check if file with such name exists {
                if (!CheckName(fileInfo))
                    continue;

                try
                {
                    // If the constructor throws, the catch below reports the error and the row is
                    // never added to spFiles.
                    var fileProgress = new FileProgress(fileInfo);
               
                    fileProgress.Uid = DateTime.Now.Ticks.ToString();
                 
                    // The handlers are attached before the row joins spFiles. Closing removes the
                    // row at once, Completed refreshes the plan info, and UploadError shows a
                    // popup.
                    fileProgress.Closing  += progress_Closing;
                    fileProgress.Completed += progress_Completed;
                    fileProgress.UploadError += progress_UploadError;

                    spFiles.Children.Add(fileProgress);                                    
                }
                catch (Exception ex)
                {
                    // A NorbenorException, thrown directly or as the inner exception, is shown with
                    // its own message, any other with the exception's. The file is not in progress,
                    // and the rest of the drop goes on.
                    var norbenorEx = ex as NorbenorException;
                    if (norbenorEx == null && ex.InnerException != null) norbenorEx = ex.InnerException as NorbenorException;
            
                    if(norbenorEx != null)
                    {
                      ShowError(norbenorEx.Message);
                    }
                    else ShowError(ex.Message);
                    filesInProgress--;
                    continue;
                }
            }

            // Runs once after the whole batch, including when the loop stopped early at MAX_FILES.
            Resize();
            SetupBorders();
        }

        void progress_UploadError(object sender, Services.UploadEventArgs e)
        {
            var fp = (FileProgress) sender;
            // e.Error is formatted on its own line under the file name.
            ShowError(string.Format("Error has been occured while uploading {0}.\n{1}"
                , fp.FileName, e.Error));
        }

        void progress_Completed(object sender, Services.UploadEventArgs e)
        {
            // Counts completions over the panel's lifetime; removing rows later does not lower it.
            FilesCompleted++;                       
            
            //get user info
            Services.Authorization.GetUserInfoAsync(CurrentUser.UserID, CurrentUser.ApiKey,
            user =>
            {
                // The callback comes from WebClient's completed event, which runs on the calling
                // UI thread's context, so UpdatePlanText can set the text directly. A null user
                // leaves ParentWindow.CurrentUser and the plan text unchanged.
                if (user != null)
                {
                    ParentWindow.CurrentUser = user;
                    UpdatePlanText();
                }
            });
        }        

        void progress_Closing(object sender, EventArgs e)
        {
            //remove progress
            spFiles.Children.Remove((UIElement)sender);
        }

        //when we completed copying (uploading) file, we need to remove object from list
        private void RemoveSingleFile(UIElement control)
        {
            spFiles.Children.Remove(control);
        }

        #endregion

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Fills the plan text as soon as the control is initialized, before any upload has
            // refreshed it.
            UpdatePlanText();
        }

        protected void UpdatePlanText()
        {
            // Any exception inside is swallowed, so the text blocks may keep old or partly updated
            // values.
            try
            {
                tbPlanName.Text = CurrentUser.PlanName;
                // Usage is the limit minus what remains: a limit of 50 with 37.5 remaining gives
                // 12.5.
                var usage = CurrentUser.PlanLimit - CurrentUser.Remaining;
                string planUsage = usage.ToString("N0");
                // Whole numbers print with no decimals and others with two: 12 shows as "12" and
                // 12.5 as "12.50", both with the current culture's separators, which gives for
                // example "12.50GB of 50GB".
                if (usage != (int) usage)
                {
                    planUsage = usage.ToString("N2");
                }
                tbPlanLimits.Text = string.Format("{0}GB of {1}GB", planUsage, CurrentUser.PlanLimit);
            }
            catch(Exception ex) {}
        }

        protected void Resize()
        {
            var height = 0.0;
            foreach (UserControl item in spFiles.Children)
            {
                height += item.Height;
            }

            // spFiles only ever grows, so after rows are removed its height stays at the largest
            // total reached. An unset (NaN) Height compares false and is left as it is.
            if (height > spFiles.Height)
                spFiles.Height = height;            
        }

        protected void ShowError(string errorText)
        {
            ParentWindow.ShowErrorPopup(errorText);            
        }

        #region Button Image Click Handlers

        private void btnWeb_Click(object sender, RoutedEventArgs e)
        {            
            // The URL opens through the shell's default handler.
            Process.Start(Configuration.EditMediaUrl);
        }

        private void btnPreferences_Click(object sender, RoutedEventArgs e)
        {
            if (isPrefOpen) return;

            //setup preferences popup
            var prefs = new Preferences();

            //handle balloon closing
            prefs.Closing += balloon_Closing;

            var pp = new Popup();
            pp.Child = prefs;
            pp.AllowsTransparency = true;
            var screenHeight = SystemParameters.FullPrimaryScreenHeight;
            var screenWidth = SystemParameters.FullPrimaryScreenWidth;
            // Centers the popup on the primary screen: a screen 1080 high and a popup 400 high
            // give a vertical offset of 340.
            pp.VerticalOffset = (screenHeight - prefs.Height)/2;
            pp.HorizontalOffset = (screenWidth - prefs.Width)/2;
            pp.IsOpen = true;

            this.isPrefOpen = true;

            MainWindow.ActivatePopup(pp);
        }

        private void balloon_Closing(object sender, EventArgs e)
        {
            isPrefOpen = false;
        }

        private void svFiles_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            shouldScroll = true;
        }

        private void svFiles_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            shouldScroll = false;
        }

        private void btnSignUp_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnChangePlan_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(Configuration.ChangePlanUrl);
        }
        
        

        #endregion
    }
}
