/*
 * Shows a countdown before an inactivity sign-out and reports the user's choice through two
 * events. Loading the window starts a one-second timer that lowers the remaining time and shows
 * it. When the time reaches zero, the timer raises the sign-out event on the UI thread. Either
 * button raises its own event and closes the window, and closing disposes the timer.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using Intuit.Spc.Authorization.Internal.Tracing;

namespace Intuit.Spc.Authorization.Internal.UX
{
  /// <summary>
  /// Interaction logic for InactivityCountdownWindow.xaml
  /// </summary>
  public partial class InactivityCountdownWindow : Window
  {
    /// <summary>
    /// A System.Threading timer, so UpdateTimer runs on a thread-pool thread, not the UI thread; it
    /// is created in Window_Loaded and disposed in Window_Closing.
    /// </summary>
    private Timer mCountDownTimer;
    private TimeSpan mCountdownTimeLeft;

    public event EventHandler StaySignedInEvent;
    public event EventHandler SignMeOutEvent;

    public InactivityCountdownWindow(TimeSpan countdownTimespan)
    {
      InitializeComponent();
      this.Owner = System.Windows.Application.Current.MainWindow;
      mCountdownTimeLeft = countdownTimespan;
    }

    #region Count Down Timer

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // A due time of 0 makes the first tick immediate, so a 2-minute countdown shows 01:59 at
      // once and then drops by one second every 1000 ms.
      mCountDownTimer = new Timer(UpdateTimer,null,0,1000);
    }

    private void UpdateTimer(object state)
    {
      mCountdownTimeLeft = mCountdownTimeLeft.Subtract(TimeSpan.FromSeconds(1));

      // Text can only be set on the dispatcher thread. The mm:ss format drops hours, so 90 seconds
      // shows as 01:30.
      this.Dispatcher.Invoke(() => timeLeftText.Text = string.Format("{0:mm\\:ss}", mCountdownTimeLeft));
          

      if(mCountdownTimeLeft == TimeSpan.Zero )
      {
        this.Dispatcher.Invoke(() => RaiseSignOutEvent(null));
      }
    }

    #endregion

    #region Control Events

    private void SignMeOut_Click(object sender, RoutedEventArgs e)
    {
        RaiseSignOutEvent(e);
    }

    /// <summary>
    /// Both the button and the timer call this. Exceptions from handlers or Close are traced and
    /// shown in a message box instead of being thrown on.
    /// </summary>
    private void RaiseSignOutEvent(RoutedEventArgs e)
    {
      try
      {
        if (SignMeOutEvent != null)
        {
            SignMeOutEvent(this, e);
        }
        Close();
      }
      catch (Exception exception)
      {
        CustomTraceSource.Instance.Error(exception);
        MessageBox.Show(this, "An internal error occurred. " + exception.Message, "Error");
      }
    }

    private void StaySignedIn_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (StaySignedInEvent != null)
        {
            StaySignedInEvent(this, e);
        }
        Close();
      }
      catch (Exception exception)
      {
        CustomTraceSource.Instance.Error(exception);
        MessageBox.Show(this, "An internal error occurred. " + exception.Message, "Error");
      }
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
      if (mCountDownTimer != null )
      {
        mCountDownTimer.Dispose();
      }
    }

    #endregion
  }
}
