/*
 * Collects a username and password in a modal dialog; MainWindow reads the public fields only
 * after DialogResult is true.
 */
using System.Linq;
using System.Windows;

namespace Setup
{
	public partial class SetupConnection : Window
	{
		public string Username = string.Empty;
		public string Password = string.Empty;
		
		public SetupConnection()
		{
			InitializeComponent();
		}
		
		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			txtUsername.Focus();
		}
		
		/// <summary>
		/// Empty username, empty password or whitespace in the password keeps the dialog open; only
		/// accepted input is copied.
		/// </summary>
		private void OnOk(object sender, RoutedEventArgs e)
		{
			if (txtUsername.Text.Length == 0)
			{
				MessageBox.Show("Username cannot be empty!");
				return;
			}
			else if (txtPassword.Password.Length == 0)
			{
				MessageBox.Show("Password cannot be empty!");
				return;
			}
			else if (txtPassword.Password.Any(x => char.IsWhiteSpace(x)))
			{
				MessageBox.Show("Password cannot contain whitespaces!");
				return;
			}

			Username = txtUsername.Text;
			Password = txtPassword.Password;
			DialogResult = true;
			Close();
		}
	}
}
