/*
 * Shows a modal busy overlay over the application's main window and hides it again, from any
 * thread. A single instance is kept in _instance. Each Show and Hide call re-posts itself to the
 * main window's dispatcher when called from another thread, so all window work happens on that
 * thread. Showing sizes the overlay to the main window, fills mainGrid with animated progress bars
 * and opens it with ShowDialog. That blocks until HideWaiter, Escape, a close request or the
 * optional time limit hides it. A 50 ms timer drives Value for the animation and checks that time
 * limit.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.ComponentModel;
using System.Threading;
using System.Reflection;

namespace WelneVia
{
	/// <summary>
	/// Interaction logic for Waiter.xaml
	/// </summary>
	public partial class Waiter : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Guards _autoHideTime, which ResetLimitDuration sets and Timer_Tick reads and clears.
		/// </summary>
		private object _autoHideCrossThreadSync = new object();

		static Waiter _instance = null;
		static System.Windows.Threading.Dispatcher _dispatcher = null;
		/// <summary>
		/// The width of one progress ring in ShowWaiterInPoints, used to center each ring on its
		/// point.
		/// </summary>
		static double _ringSize = 80;

		private double _value;
		public double Value
		{
			get { return _value; }
			set
			{
				_value = value;
				OnPropertyChanged("Value");
			}
		}

		#region Const

		// Constructor
		private Waiter()
		{
			InitializeComponent();

			this.Owner = Application.Current.MainWindow;

			// timer setup 
			_timer = new System.Windows.Threading.DispatcherTimer();
			_timer.Interval = TimeSpan.FromMilliseconds(50.0);
			_timer.Tick += new EventHandler(Timer_Tick);
			// The timer is started here and never stopped, so it keeps ticking while the overlay
			// is hidden.
			_timer.Start();
		}

		static Waiter()
		{
			// Captured the first time Waiter is used, so Application.Current.MainWindow must
			// already exist then; each static method marshals to this dispatcher.
			Waiter._dispatcher = Application.Current.MainWindow.Dispatcher;
		}

		#endregion

		private System.Windows.Threading.DispatcherTimer _timer;

		// Auto hide by time
		System.DateTime? _autoHideTime;

		void Timer_Tick(object sender, EventArgs e)
		{
			// Value steps 0, 8, ..., 96, then 104 wraps to 0, so one cycle is 13 ticks, about 650
			// ms.
			Value += 8;

			if (Value > 100)
				Value = 0;

			bool doHide = false;
			// The deadline is cleared inside the lock so it fires only once, and HideWaiter runs
			// after the lock is released.
			lock (_autoHideCrossThreadSync)
			{
				if (_autoHideTime != null && _autoHideTime.Value < DateTime.Now)
				{
					_autoHideTime = null;
					doHide = true;
				}
			}

			if (doHide)
			{
				HideWaiter();
			}
		}

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				HideWaiter();

				e.Handled = true;
			}
		}

		#region Methods to Operate Waiter

		public static void ShowWaiterAsync(TimeSpan? limitDuration = null)
		{
			// The thread only calls ShowWaiter, which re-posts itself to the dispatcher and
			// returns, so the caller never blocks on ShowDialog. The cultures are copied from the
			// caller.
			new Thread(() =>
				{
					Waiter.ShowWaiter(limitDuration);
				})
			{
				IsBackground = true,
				Name = "ShowWaiterAsync",
				CurrentCulture = Thread.CurrentThread.CurrentCulture,
				CurrentUICulture = Thread.CurrentThread.CurrentUICulture,
			}.Start();
		}

		public static void ShowWaiter(TimeSpan? limitDuration = null)
		{
			if (!_dispatcher.CheckAccess())
			{
				_dispatcher.BeginInvoke((Action<TimeSpan?>)Waiter.ShowWaiter, limitDuration);
				return;
			}

			// A closed window cannot be shown again, so a disposed instance is replaced.
			if (_instance == null || _instance.Disposed)
			{
				_instance = new Waiter();
			}

			// This runs even when the overlay is already visible, so a second call replaces or
			// clears the deadline without reopening the window.
			_instance.ResetLimitDuration(limitDuration);

			if (!_instance.IsVisible)
			{
				_instance.UpdateToMainWindow();

				_instance.mainGrid.Children.Clear();
				_instance.mainGrid.Children.Add(new ProgressBar()
				{
					Style = _instance.Resources["CenterPointsProgressBarStyle"] as Style
				});

				// ShowDialog blocks here in a nested message loop until the overlay is hidden.
				_instance.ShowDialog();
			}
		}

		public static void ShowWaiterInPoints(List<Point> points, TimeSpan? limitDuration = null)
		{
			if (!_dispatcher.CheckAccess())
			{
				_dispatcher.BeginInvoke((Action<List<Point>, TimeSpan?>)Waiter.ShowWaiterInPoints, points, limitDuration);
				return;
			}

			if (_instance == null || _instance.Disposed)
			{
				_instance = new Waiter();
			}

			_instance.ResetLimitDuration(limitDuration);

			if (!_instance.IsVisible)
			{
				_instance.UpdateToMainWindow();

				_instance.mainGrid.Children.Clear();

				foreach (var p in points)
				{
					_instance.mainGrid.Children.Add(new ProgressBar()
					{
						Margin = new Thickness(p.X - _ringSize / 2, p.Y, 0, 0),
						Style = _instance.Resources["PointsProgressBarStyle"] as Style
					});
				}

				_instance.ShowDialog();
			}
		}

		public static void HideWaiter()
		{
			if (!_dispatcher.CheckAccess())
			{
				_dispatcher.BeginInvoke((Action)Waiter.HideWaiter);
				return;
			}

			if (_instance != null)
			{
				// Hide rather than Close keeps the instance for reuse and makes a pending
				// ShowDialog return.
				if (_instance.IsVisible)
					_instance.Hide();
			}
		}

		private void ResetLimitDuration(TimeSpan? limitDuration)
		{
			lock (_autoHideCrossThreadSync)
			{
				// For example, a 5-second limit sets the deadline to now plus 5 s, while null
				// removes any deadline so only an explicit hide ends the overlay.
				_autoHideTime = limitDuration != null ? DateTime.Now + limitDuration.Value : (DateTime?)null;
			}
		}

		private void UpdateToMainWindow()
		{
			Window mainWindow = Application.Current.MainWindow;
			_instance.Width = mainWindow.ActualWidth;
			_instance.Height = mainWindow.ActualHeight;

			// A maximized window's Left and Top keep its restored position, so the overlay is
			// placed at the screen origin instead.
			if (mainWindow.WindowState == WindowState.Maximized)
				_instance.Left = _instance.Top = 0;
			else
			{
				_instance.Left = Application.Current.MainWindow.Left;
				_instance.Top = Application.Current.MainWindow.Top;
			}
		}

		#endregion

		public bool Disposed
		{
			get
			{
				// Starts as true, so if the non-public IsDisposed property cannot be read, the
				// instance counts as disposed and ShowWaiter builds a new one.
				bool disposed = true;
				try
				{
					disposed = (bool)
						typeof(Window)
							.GetProperty("IsDisposed", BindingFlags.Instance | BindingFlags.NonPublic)
							.GetValue(this, null);
				}
				catch { }
				return disposed;
			}
		}

		#region Singleton handling

		public static Waiter Instance
		{
			get { return _instance; }
			set { _instance = value; }
		}

		#endregion

		#region Overriden methods

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing(e);

			// Canceling the close and hiding instead keeps the window usable for later Show calls.
			e.Cancel = true;
			this.Hide();
		}

		#endregion

		#region Interfaces

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string property)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(property));
			}
		}

		#endregion

	}
}
