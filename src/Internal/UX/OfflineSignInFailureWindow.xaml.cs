/*
 * Tells the user that an offline sign-in failed and records which option they picked, for the
 * caller to read after the window closes. The caller sets AllowTryAgain before showing the window.
 * When it is false, Window_Loaded hides the try-again button and changes the message.
 */
using System.Windows;
using Intuit.Spc.Authorization.Internal.Tracing;

namespace Intuit.Spc.Authorization.Internal.UX
{
  /// <summary>
  /// Interaction logic for OfflineSignInFailureWindow.xaml
  /// </summary>
  public partial class OfflineSignInFailureWindow : Window
  {
    internal OfflineSignInFailureWindow()
    {
      InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      if (this.AllowTryAgain)
      {
        detailTextBlock.Text = "The User ID or password is incorrect.";
      }
      else
      {
        detailTextBlock.Text = "The User ID or password is incorrect. Please sign in online to continue.";
        tryAgainButton.Visibility = Visibility.Collapsed;
        // Thickness is a struct, so the margin is copied, changed and assigned back; assigning
        // Margin.Right directly would not compile.
        var margin = this.signInOnlineButton.Margin;
        margin.Right = 14;
        this.signInOnlineButton.Margin = margin;
      }
    }

    #region Properties to customize behavior

    internal bool AllowTryAgain { get; set; }

    #endregion

    /// <summary>
    /// This stays Cancel if the window is closed without either button.
    /// </summary>
    internal OfflineSignInFailureWindowOption SelectedOption = OfflineSignInFailureWindowOption.Cancel;

    private void TryAgainButton_Click(object sender, RoutedEventArgs e)
    {
      this.SelectedOption = OfflineSignInFailureWindowOption.TryAgain;
      this.Close();
    }

    private void SignInOnlineButton_Click(object sender, RoutedEventArgs e)
    {
      this.SelectedOption = OfflineSignInFailureWindowOption.SignInOnline;
      this.Close();
    }
  }
}
