/*
 * Shows the message it is given; the purchase button passes this window to App.OpenPurchasePage,
 * and the exit button closes the window.
 */
using System.Windows;
using CtrlScope.Services;

namespace CtrlScope.Views;

/// <summary>
/// 試用期間終了を表示するウィンドウ。
/// </summary>
public partial class TrialExpiredWindow : Window
{
  public TrialExpiredWindow(string message)
  {
    InitializeComponent();
    ExpiredMessage.Text = message;
  }

  private void Purchase_Click(object sender, RoutedEventArgs e)
  {
    App.OpenPurchasePage(this);
  }

  private void Exit_Click(object sender, RoutedEventArgs e)
  {
    Close();
  }
}
