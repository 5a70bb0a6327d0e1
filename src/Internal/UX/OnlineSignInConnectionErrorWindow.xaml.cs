/*
 * Tells the user that an online sign-in could not connect and records the chosen option in
 * SelectedOption, for the caller to read once the window closes. The caller sets
 * AllowOfflineSignIn before showing the window. Window_Loaded then shows or collapses the offline
 * button and picks the matching message. Each button sets its option and closes the window.
 */
using System.Windows;
using Intuit.Spc.Authorization.Internal.Tracing;

namespace Intuit.Spc.Authorization.Internal.UX
{
  /// <summary>
  /// Interaction logic for OnlineSignInConnectionErrorWindow.xaml
  /// </summary>
  public partial class OnlineSignInConnectionErrorWindow : Window
  {
    internal OnlineSignInConnectionErrorWindow()
    {
      InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // Both branches set the button's visibility explicitly, so the default in the XAML has no
      // effect.
      if (this.AllowOfflineSignIn)
      {
        signInOfflineButton.Visibility = Visibility.Visible;
        detailTextBlock.Text = "Please check your Internet connection, then try again. If you are unable to connect, you may sign in offline. Note that some internet features will be unavailable until you sign in online.";
      }
      else
      {
        signInOfflineButton.Visibility = Visibility.Collapsed;
        detailTextBlock.Text = "Please check your Internet connection, then try again.";
      }
    }

    #region Properties to customize behavior

    public bool AllowOfflineSignIn { get; set; }

    #endregion

    /// <summary>
    /// This remains Cancel when the window is closed by any means other than its three buttons.
    /// </summary>
    internal OnlineSignInConnectionErrorWindowOption SelectedOption = OnlineSignInConnectionErrorWindowOption.Cancel;

    private void TroubleshootInternetButton_Click(object sender, RoutedEventArgs e)
    {
      this.SelectedOption = OnlineSignInConnectionErrorWindowOption.TroubleshootInternet;
      this.Close();
    }

    private void TryAgainButton_Click(object sender, RoutedEventArgs e)
    {
      this.SelectedOption = OnlineSignInConnectionErrorWindowOption.TryAgain;
      this.Close();
    }

    private void SignInOfflineButton_Click(object sender, RoutedEventArgs e)
    {
      this.SelectedOption = OnlineSignInConnectionErrorWindowOption.SignInOffline;
      this.Close();
    }
  }
}
