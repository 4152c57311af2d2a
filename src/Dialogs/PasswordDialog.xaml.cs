/*
 * Code-behind for a modal password prompt: OK stores the entered password and closes with a true
 * result, and Cancel closes with false.
 */
using System.Windows;

namespace ServerDiagnostics.Dialogs
{
	public partial class PasswordDialog : Window
	{
		public string Password
		{
			get;
			set;
		}

		public PasswordDialog()
		{
			InitializeComponent();
			txtPassword.Focus();
		}

		private void BtnOk_Click(object sender, RoutedEventArgs e)
		{
			Password = txtPassword.Password;
			DialogResult = true;
		}

		private void BtnCancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}
	}
}
