/*
 * A WPF control that shows the upload of one file. During initialization it picks an uploader,
 * subscribes to the uploader's state, tick and error events, and starts the upload. It passes
 * those events on to the UI thread through its own events, and its own handlers for those events
 * update the progress bar, the speed and the time left. When the upload completes, it registers
 * the media and shows the completed panel. Cancel, error and restart switch between the stacked
 * panels, and Close disposes the uploader and then raises Closing so the owner can remove the
 * item.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Uploader.Services;
using System.IO;
using System.Windows.Media.Animation;
using System.Diagnostics;
using Uploader.Controls;

namespace Uploader.Controls
{
	public partial class FileProgress : Uploader.Controls.BaseControl
	{
		public string FileName { get; set; }
		public FileInfo FileInfo { get; set; }

		public IUploader CurrentUploader { get; set; }
		bool usingWatchFolder;
		Timer closeTimer;

		public event EventHandler<Uploader.Services.UploadEventArgs> UploadProgressChanged;
		public event EventHandler<Uploader.Services.UploadEventArgs> UploaderTimerTick;
		public event EventHandler<Uploader.Services.UploadEventArgs> UploadError;
		public event EventHandler Closing;
		public event EventHandler<Uploader.Services.UploadEventArgs> Completed;

		public bool ShowUpperBorder { set { upperBorder.Visibility = value ? Visibility.Visible : Visibility.Collapsed; } }

		public bool IsCompleted { get; set; }
		public bool IsCanceled { get; set; }

		/// <summary>
		/// The bare file name from FileInfo, with no directory. It is passed to the uploader and to
		/// the media registration.
		/// </summary>
		public string FormattedName { get { return FileInfo.Name; } }

		public FileProgress(FileInfo fileInfo)
		{
			FileName = fileInfo.Name;
			FileInfo = fileInfo;
			InitializeComponent();
			IsCompleted = false;
		}

		public IUploader GetUploader()
		{
			// Fasp is used only when both the window switch and the user's permission are true;
			// otherwise AWS is used. Both get the same file, name and watch folder.
			if(ParentWindow.NorbenorEnabled && CurrentUser.NorbenorAllowed)
				return new FaspUploader(FileInfo, FormattedName, ParentWindow.WatchFolder);
			else return new AWSUploader(FileInfo, FormattedName, ParentWindow.WatchFolder);
		}

		protected override void OnInitialized(EventArgs e)
		{
			this.UploadProgressChanged += new EventHandler<Uploader.Services.UploadEventArgs>(FileProgress_UploadProgressChanged);
			this.UploaderTimerTick += new EventHandler<Uploader.Services.UploadEventArgs>(uploaderTimer_Tick);

			this.btnCancel.Click += new RoutedEventHandler(btnCancel_Click);
			this.btnCancel2.Click += new RoutedEventHandler(btnCancel2_Click);
			this.btnCancel3.Click += new RoutedEventHandler(btnCancel2_Click);
			this.spCancelled.Visibility = this.spCompleted.Visibility = System.Windows.Visibility.Collapsed;

			try
			{
				// The uploader is created and started inside this block, and its events are wired
				// before Upload() so that no early state change or error is missed. It is kept
				// until the item closes, for cancel and restart.
				CurrentUploader = GetUploader();
				// A watch folder counts only if it exists and has a positive ID.
				// DisplayCompletePanel reads this flag later.
				usingWatchFolder = (ParentWindow.WatchFolder != null && ParentWindow.WatchFolder.ID > 0);
				CurrentUploader.User = ParentWindow.CurrentUser;

				CurrentUploader.OnStateChange += new EventHandler<Uploader.Services.UploadEventArgs>(uploader_OnStateChange);
				CurrentUploader.OnTimerTick += new EventHandler<Uploader.Services.UploadEventArgs>(uploader_OnTimerTick);
				CurrentUploader.OnError += new EventHandler<Uploader.Services.UploadEventArgs>(CurrentUploader_OnError);
				CurrentUploader.Upload();

				this.spInProgress.Visibility = System.Windows.Visibility.Visible;

				base.OnInitialized(e);
			}
			catch (Exception ex)
			{
				// The catch covers failures in GetUploader, the event wiring and Upload alike. In
				// that case base.OnInitialized is skipped, and the item closes itself right after
				// showing the error.
				this.spInProgress.Visibility = System.Windows.Visibility.Collapsed;
				Logger.Log(ex, CurrentUser);
				ParentWindow.ShowErrorPopup(ex.ToString());
				Close();
			}
		}

		void CurrentUploader_OnError(object sender, Uploader.Services.UploadEventArgs e)
		{
			// Uploader errors may arrive off the UI thread, so the panel switch is queued with
			// BeginInvoke while UploadError is raised with Invoke. Subscribers therefore cannot
			// rely on the error panel already being visible.
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				this.spInProgress.Visibility = Visibility.Collapsed;
				this.spError.Visibility = Visibility.Visible;
			}));

			if (UploadError != null)
			{
				this.Dispatcher.Invoke(UploadError, this, e);
			}
		}

		void btnCancel2_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void btnWeb_Click(object sender, RoutedEventArgs e)
		{
			// The media ID text is filled in by OnCompleted, so this link is only meaningful after
			// completion.
			string url = Configuration.EditMediaUrl + tbMediaId.Text;
			Process.Start(url);
		}

		void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			CurrentUploader.CancelUpload();
			DisplayCancelPanel();
			IsCanceled = true;
			// This one-shot timer closes the item after 2 seconds so the cancel panel
			// stays visible briefly. The callback runs on a pool thread, and Close() uses
			// Dispatcher.Invoke to raise Closing on the UI thread. The field keeps the timer from
			// being collected before it fires.
			closeTimer = new Timer((x) => { this.Close(); }, null, 2000, Timeout.Infinite);
		}

		void uploader_OnTimerTick(object sender, Uploader.Services.UploadEventArgs e)
		{
			// Invoke marshals to the UI thread and blocks the uploader's thread until the handlers
			// finish. The handler is attached in OnInitialized before the uploader starts.
			this.Dispatcher.Invoke(UploaderTimerTick, sender, e);
		}

		void uploader_OnStateChange(object sender, Uploader.Services.UploadEventArgs e)
		{
			this.Dispatcher.Invoke(UploadProgressChanged, sender, e);
		}

		void uploaderTimer_Tick(object sender, Uploader.Services.UploadEventArgs e)
		{
			// Speeds above 1000 are scaled down. For example, 2500 is shown as "2.50Mbps/sec",
			// while exactly 1000 stays as "1000.00Kbps/sec".
			double speed = e.Speed;
			string speedString = "Kbps/sec";
			if (e.Speed > 1000)
			{
				speed = e.Speed / 1000;
				speedString = "Mbps/sec";
			}
			this.tbSpeedDate.Text = string.Format("{0:N2}MB of {1:N2}MB ({2:F2}{3})", e.UploadedMB, e.TotalMB, speed, speedString);
			// The hour prefix appears only when the Hours component is positive. For example, 1h
			// 5m 3s gives "1:05:03 left", and 5m 3s gives "05:03 left".
			var tbTimeFormat = e.SecondsLeft.Hours > 0 ? e.SecondsLeft.Hours + ":" : "";
			this.tbTime.Text = string.Format("{0}{1:00}:{2:00} left", tbTimeFormat, e.SecondsLeft.Minutes, e.SecondsLeft.Seconds);
		}

		private void OnCompleted()
		{
			tbSpeedDate.Text = "Completed";
			tbTime.Visibility = Visibility.Hidden;

			var completedBackgroundColor = (Color)(ColorConverter.ConvertFromString("#dedad5"));
			this.Background = new SolidColorBrush(completedBackgroundColor);

			// Add Media to Benchmark and retrieve mediaid
			string mediaId = Uploader.Services.Encoding.AddMediaBenchmark(this.FormattedName, this.CurrentUser);
			tbMediaId.Text = mediaId;
			this.DisplayCompletePanel();

			this.IsCompleted = true;
			if (this.Completed != null)
			{
				// Completed is raised with null arguments, so handlers must read state from the
				// sender.
				this.Dispatcher.Invoke(Completed, this, null);
			}
		}

		void FileProgress_UploadProgressChanged(object sender, Uploader.Services.UploadEventArgs e)
		{
			// Completion is handled first, and the bar and percentage are still updated afterwards
			// with the final progress value.
			if (e.Completed)
				OnCompleted();

			this.pbProgress.Value = e.Progress;
			this.tbProgress.Text = string.Format("{0:N0}%", e.Progress);
		}

		void DisplayCancelPanel()
		{
			this.spInProgress.Visibility = Visibility.Collapsed;
			this.spCancelled.Visibility = Visibility.Visible;
		}

		void DisplayCompletePanel()
		{
			this.spInProgress.Visibility = System.Windows.Visibility.Collapsed;
			this.spCompleted.Visibility = System.Windows.Visibility.Visible;
			if (usingWatchFolder)
			{
				this.tbCompleted.Text = "Media uploaded to watch folder";
				btnWeb.Visibility = Visibility.Hidden;
			}
		}

		void Close()
		{
			// Close runs from the cancel buttons, the cancel timer and the failed-initialization
			// path. The null check covers the case where GetUploader threw before CurrentUploader
			// was assigned.
			if (CurrentUploader != null) CurrentUploader.Dispose();
			if (Closing != null)
			{
				this.Dispatcher.Invoke(Closing, this, null);
			}
		}



		private void Restart_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
		{
		    // Restart reuses the existing uploader rather than creating a new one. It resets its
		    // Error flag and swaps the error panel back to the progress panel.
		    this.CurrentUploader.StartUpload();
            this.CurrentUploader.Error = false;
            this.spError.Visibility = Visibility.Collapsed;
            this.spInProgress.Visibility = Visibility.Visible;

        }
    }

    /// <summary>
    /// This type is separate from Uploader.Services.UploadEventArgs, which is why the control's
    /// events and handlers spell out the full namespace.
    /// </summary>
    public class UploadEventArgs : EventArgs
    {
        public int Progress { get; set; }
    }
}
