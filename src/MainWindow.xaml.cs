/*
 * Downloads the installer package to a temporary file while showing progress, runs it with
 * msiexec, and on first setup customizes the installed application before launching it. OnLoaded
 * starts the download, OnProgressChanged updates the bar, and OnDownloadCompleted installs and
 * then calls ApplyCustomizations. ApplyCustomizations edits the lazily loaded static Config
 * document and calls static helper methods found by reflection in the installed core assembly. It
 * blocks on syncObj while two further files download. InstallDir and UserDataDir supply the
 * folders every path is built from.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Setup
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Used only as the lock and monitor shared between ApplyCustomizations and its download
		/// completion handlers.
		/// </summary>
		private static readonly object[] syncObj = new object[] { };

		/// <summary>
		/// Backing field for Config; null until the first get, after which the same document is
		/// reused and edited in place.
		/// </summary>
		private static XDocument config;
		
		private WebClient installerWebClient;
		private WebClient downloadWebClient;
		/// <summary>
		/// Set in OnLoaded and read by OnDownloadCompleted when starting msiexec.
		/// </summary>
		private string nt8InstallerFile;
		
		/// <summary>
		/// Returns true only when both the license ID and the default workspace were applied.
		/// Failures writing Config.xml, adding the connection or fetching the commission template
		/// show a message but do not change the result. A missing core assembly or helper type
		/// returns false before anything is changed.
		/// </summary>
		private bool ApplyCustomizations()
		{
			string nt8File = InstallDir + @"bin\NinjaTrader.Core.dll";
			
			// assembly not found
			if (!File.Exists(nt8File))
			{
                MessageBox.Show("NinjaTrader was not installed properly!");
                return false;
			}

			// load assembly file
			Assembly a = Assembly.LoadFrom(nt8File);
			if (a == null)
			{
                MessageBox.Show("NinjaTrader.Core.dll could not be loaded!");
                return false;
			}
			
			// get installer class
			Type installHelper = a.GetType("NinjaTrader.Core.InstallHelper");
			if (installHelper == null)
			{
                MessageBox.Show("NinjaTrader installer class not found!");
                return false;
			}

			// create config file
			try
			{
				// Each level is created only if absent, so an existing Config.xml keeps its other
				// settings and only these four flags are overwritten.
				if (Config.Element(ProductName) == null)
					Config.Add(new XElement(ProductName));
				
				if (Config.Element(ProductName).Element("TradingOptions") == null)
					Config.Element(ProductName).Add(new XElement("TradingOptions"));
				
				if (Config.Element(ProductName).Element("TradingOptions").Element("TradingOptions") == null)
					Config.Element(ProductName).Element("TradingOptions").Add(new XElement("TradingOptions"));
		
				if (Config.Element(ProductName).Element("TradingOptions").Element("TradingOptions").Element("IsGlobalSimulationMode") == null)
					Config.Element(ProductName).Element("TradingOptions").Element("TradingOptions").Add(new XElement("IsGlobalSimulationMode"));
				
				Config.Element(ProductName).Element("TradingOptions").Element("TradingOptions").Element("IsGlobalSimulationMode").Value = "false";

				if (Config.Element(ProductName).Element("TradingOptions").Element("TradingOptions").Element("StartInGlobalSimulationMode") == null)
					Config.Element(ProductName).Element("TradingOptions").Element("TradingOptions").Add(new XElement("StartInGlobalSimulationMode"));

				Config.Element(ProductName).Element("TradingOptions").Element("TradingOptions").Element("StartInGlobalSimulationMode").Value = "false";

				if (Config.Element(ProductName).Element("TradingOptions").Element("TradingOptions").Element("UseFifo4AveragePrice") == null)
					Config.Element(ProductName).Element("TradingOptions").Element("TradingOptions").Add(new XElement("UseFifo4AveragePrice"));

				Config.Element(ProductName).Element("TradingOptions").Element("TradingOptions").Element("UseFifo4AveragePrice").Value = "true";

				if (Config.Element(ProductName).Element("TradingOptions").Element("TradingOptions").Element("UseLastPrice4ProfitLossCalc") == null)
					Config.Element(ProductName).Element("TradingOptions").Element("TradingOptions").Add(new XElement("UseLastPrice4ProfitLossCalc"));

				Config.Element(ProductName).Element("TradingOptions").Element("TradingOptions").Element("UseLastPrice4ProfitLossCalc").Value = "false";

				// Writes back to the same file Config loaded; any exception in the chain above is
				// reported and setup continues.
				Config.Save(UserDataDir + @"\Config.xml");
			}
			catch (Exception ex)
			{
                MessageBox.Show("Config.xml could not be modified: " + ex.Message);
			}
			
			// apply license ID
			bool configError = false;
			string license = "YOUR-LICENSE-ID";
			// Helper methods are looked up by name and invoked with a null target, so they must be
			// static; a missing method or a null or false return counts as failure.
			MethodInfo setLicenseMethod = installHelper.GetMethod("SetLicenseId");
			if (setLicenseMethod != null)
			{
				object result = setLicenseMethod.Invoke(null, new object[] { license });
				if (result == null || !(bool)result)
					configError = true;
			}
			else
				configError = true;
			
			if (configError)
				MessageBox.Show("License could not be applied!");

			// apply connection options
			SetupConnection dialog = new SetupConnection();
			dialog.Topmost = true;
			dialog.ShowDialog();
			if (dialog.DialogResult != null && dialog.DialogResult == true)
			{
				// Fixed connection options plus the entered credentials go into one standalone
				// element passed to the helper's AddConnection.
				XDocument connectionDocument = new XDocument();
				
				connectionDocument.Add(new XElement("NinjaTraderRithmicOptions"));
				XElement connectionOptions = connectionDocument.Element("NinjaTraderRithmicOptions");
				
				connectionOptions.Add(new XElement("CanManageOrders"));
				connectionOptions.Element("CanManageOrders").Value = "true";
				
				connectionOptions.Add(new XElement("ConnectOnStartup"));
				connectionOptions.Element("ConnectOnStartup").Value = "true";
				
				connectionOptions.Add(new XElement("IsHdsEnabled"));
				connectionOptions.Element("IsHdsEnabled").Value = "false";
				
				connectionOptions.Add(new XElement("Mode"));
				connectionOptions.Element("Mode").Value = "Live";
				
				connectionOptions.Add(new XElement("RunAsProcess"));
				connectionOptions.Element("RunAsProcess").Value = "false";
				
				connectionOptions.Add(new XElement("TypeName"));
				connectionOptions.Element("TypeName").Value = "NinjaTrader.Cbi.NinjaTraderRithmicOptions";
				
				connectionOptions.Add(new XElement("Name"));
				connectionOptions.Element("Name").Value = "FennoBexConnection";
				
				connectionOptions.Add(new XElement("Password"));
				connectionOptions.Element("Password").Value = dialog.Password;
				
				connectionOptions.Add(new XElement("Provider"));
				connectionOptions.Element("Provider").Value = "Provider19";
				
				connectionOptions.Add(new XElement("User"));
				connectionOptions.Element("User").Value = dialog.Username;

				connectionOptions.Add(new XElement("Ibs"));
				
				connectionOptions.Add(new XElement("RithmicConnection"));
				connectionOptions.Element("RithmicConnection").Value = "FennoBexPaperTrading";
												
				MethodInfo setConnectionMethod = installHelper.GetMethod("AddConnection");
				if (setConnectionMethod != null)
				{
					try
					{
						setConnectionMethod.Invoke(null, new object[] { connectionOptions });
					}
					catch (Exception ex)
					{
						MessageBox.Show("Connection settings could not be applied: " + ex.Message);
					}
				}
				else
					MessageBox.Show("Connection settings could not be applied!");
			}
			else
				MessageBox.Show("No connection settings applied!");

			// apply workspace
			bool workspaceError = false;
			// The same name is used for the download target and as the argument to
			// UpdateWorkspace.
			string workspaceName = "Workspace NT8 Template.xml";
			using (downloadWebClient = new WebClient())
			{
				try
				{
					downloadWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler((s, e) =>
					{
						if (e.Error != null)
							workspaceError = true;
						lock (syncObj)
							Monitor.Pulse(syncObj);
					});
				
					if(!Directory.Exists(UserDataDir + "workspaces"))
						Directory.CreateDirectory(UserDataDir + "workspaces");
					
					// Holding the lock while queuing means the handler cannot pulse before
					// Monitor.Wait releases it, so the signal is not lost. Starting the download
					// on a thread-pool thread means its completion event is raised there rather
					// than posted to this UI thread, which stays blocked in Wait until the pulse.
					lock(syncObj)
					{
						ThreadPool.QueueUserWorkItem(new WaitCallback(o =>
						{
							downloadWebClient.DownloadFileAsync(new Uri("https://www.ninjatrader.com/ninjatrader/nt8-setup/FennoBex/" + workspaceName), UserDataDir + @"workspaces\" + workspaceName);
						}));
						
						Monitor.Wait(syncObj);
					}
				}
				catch
				{
					workspaceError = true;
				}
			}
			
			// set workspace as default
			MethodInfo setWorkspaceMethod = installHelper.GetMethod("UpdateWorkspace");
			if (setWorkspaceMethod != null)
			{
				object result = setWorkspaceMethod.Invoke(null, new object[] { workspaceName });
				if (result == null || !(bool)result)
					workspaceError = true;
			}
			else
				workspaceError = true;
			
			if (workspaceError)
				MessageBox.Show("Workspace could not be updated!");
			
			// download commission template
			using (downloadWebClient = new WebClient())
			{
				try
				{
					string commissionName = "FennoBex.xml";
					// Captured by the handler and rethrown after the wait, so a download error
					// reaches the same catch as a failure to start the download.
					Exception commissionError = null;
					downloadWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler((s, e) =>
					{
						commissionError = e.Error;
						lock (syncObj)
							Monitor.Pulse(syncObj);
					});
				
					if(!Directory.Exists(UserDataDir + "templates"))
						Directory.CreateDirectory(UserDataDir + "templates");
					
					if(!Directory.Exists(UserDataDir + @"templates\commission"))
						Directory.CreateDirectory(UserDataDir + @"templates\Commission");
					
					lock(syncObj)
					{
						ThreadPool.QueueUserWorkItem(new WaitCallback(o =>
						{
							downloadWebClient.DownloadFileAsync(new Uri("https://www.ninjatrader.com/ninjatrader/nt8-setup/FennoBex/" + commissionName), UserDataDir + @"templates\Commission\" + commissionName);
						}));
						
						Monitor.Wait(syncObj);
					}
					
					if (commissionError != null)
						throw commissionError;
				}
				catch
				{
					MessageBox.Show("Commission template could not downloaded!");
				}
			}

			// Example: license applied and workspace updated gives true even if the commission
			// template failed; a license failure alone gives false.
			return (!configError && !workspaceError);
		}
		
		/// <summary>
		/// On first access, loads Config.xml from UserDataDir. When the file is missing, it creates
		/// a document holding only the ProductName root and saves it at once. A parse error
		/// propagates to the caller.
		/// </summary>
		public static XDocument Config
		{
			get
			{
				if (config != null)
					return config;

				if (config == null)
				{
					config = new XDocument();
					if (File.Exists(UserDataDir + @"\Config.xml"))
					{
						StreamReader reader = null;
						try
						{
						    reader = new StreamReader(UserDataDir + @"\Config.xml");
							config = XDocument.Parse(reader.ReadToEnd());
						}
						finally
						{
							if (reader != null)
								reader.Close();
						}
					}
					else
					{
						config.Add(new XElement(ProductName));
						config.Save(UserDataDir + @"\Config.xml");
					}
				}
				return config;
			}
			set { config = value; }
		}
		
		/// <summary>
		/// Reads InstallDir under SOFTWARE, through Wow6432Node on a 64-bit system. OpenSubKey
		/// returns null for a missing key, so the next call throws and the catch falls back to the
		/// product folder under Program Files (x86) on 64-bit, or Program Files otherwise.
		/// </summary>
		public string InstallDir
		{
			get
			{
			    try
			    {
			        RegistryKey localKey;
			        if (Environment.Is64BitOperatingSystem)
			            localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			        else
			            localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
			
			        localKey = localKey.OpenSubKey("SOFTWARE");
			        if (Environment.Is64BitOperatingSystem)
			            localKey = localKey.OpenSubKey("Wow6432Node");

			        localKey = localKey.OpenSubKey("NinjaTrader, LLC");
			        localKey = localKey.OpenSubKey("NinjaTrader 8");
			        return (string)localKey.GetValue("InstallDir");
			    }
			    catch (Exception)
			    {
			        return (Environment.Is64BitOperatingSystem ? 
			            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) : 
			            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)) + @"\NinjaTrader 8\";
				}
			}
		}

		public MainWindow()
		{
			InitializeComponent();
		}
		
		private void OnCancel(object sender, RoutedEventArgs e)
		{
			Close();
		}
		
		/// <summary>
		/// A cancelled or failed download exits the process. Otherwise the MSI is installed, this
		/// handler blocks until msiexec finishes, and a nonzero exit code also exits.
		/// </summary>
		private void OnDownloadCompleted(object sender, AsyncCompletedEventArgs e)
		{
			if (e.Cancelled)
            {
                Environment.Exit(0);
                return;
            }

            if (e.Error != null && e.Error.Message != null)
            {
                MessageBox.Show("NinjaTrader could not be installed properly: " + e.Error.Message);
                Environment.Exit(0);
                return;
            }
			textStatus.Text = "Installing...";
			progressDownload.Visibility = Visibility.Hidden;
			
            // start installer
			Process process = new Process();
			process.StartInfo.FileName = "msiexec";
			process.StartInfo.Arguments = "/I \"" + nt8InstallerFile + "\"";
			process.Start();
			process.WaitForExit();
			if (process.ExitCode != 0)
			{
                MessageBox.Show("NinjaTrader could not be installed properly!");
                Environment.Exit(0);
                return;
			}

			// do pre customizations
			if (!File.Exists(UserDataDir + @"UI.xml") && !ApplyCustomizations())
			{
				Environment.Exit(0);
				return;
			}

			// The bin64 executable is chosen on a 64-bit OS, and the process exits whether or not
			// the start succeeded.
			Close();
			try
			{
				Process.Start(InstallDir + (Environment.Is64BitOperatingSystem ? @"bin64\NinjaTrader.exe" : @"bin\NinjaTrader.exe"));
			}
			catch (Exception ex)
			{
                MessageBox.Show("Unable to start NinjaTrader: " + ex.Message);
			}

			Environment.Exit(0);
		}
		
		/// <summary>
		/// Sets the process-wide protocols to TLS 1.1 and 1.2 before any HTTPS request; the
		/// download then runs asynchronously and reports through the two handlers.
		/// </summary>
		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			// prepare for secure connection
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			using (installerWebClient = new WebClient())
			{
                installerWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(OnDownloadCompleted);
                installerWebClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(OnProgressChanged);

			    // define temporary installer file
                string tempDir = Path.GetTempPath(),
                    tempFileName = Path.GetTempFileName();
                // GetTempFileName returns a full path and creates an empty file there. Because
                // Path.Combine returns a rooted second argument unchanged, the result is that
                // path. The empty file is deleted before the download, and a failed delete is
                // ignored.
                nt8InstallerFile = Path.Combine(tempDir, tempFileName);

				// make sure it doesn't exist
				try
				{
					File.Delete(nt8InstallerFile);
				}
				catch
				{
					/* swallow exception */
				}

				// download latest installer
				try
				{
					installerWebClient.DownloadFileAsync(new Uri("https://ninjatrader.com/ninjatrader/nt8/NinjaTrader.Install.msi"), nt8InstallerFile);
				}
				catch (Exception ex)
				{
                    MessageBox.Show("Unable to download NinjaTrader installer: " + ex.Message);
                    Environment.Exit(0);
                    return;
                }
			}
		}
		
		private void OnProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			// Example: 5,242,880 bytes of 104,857,600 shows "5.00MB of 100.00MB".
			progressDownload.Value = e.ProgressPercentage;
			textStatus.Text = "NinjaTrader installer (" + (e.BytesReceived / 1024d / 1024d).ToString("0.00") + "MB of " + (e.TotalBytesToReceive / 1024d / 1024d).ToString("0.00") + "MB)";
		}

        public static string ProductName
        {
            get { return "NinjaTrader"; }
        }

        /// <summary>
        /// Trims any trailing backslash from the Documents path before adding the product
        /// subfolder, which ends in a backslash so callers append names like "workspaces" directly.
        /// </summary>
        public static string UserDataDir
        {
            get
            {
                string documentsDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (documentsDir.EndsWith(@"\"))
                    documentsDir = documentsDir.Substring(0, documentsDir.Length - 1);
                return documentsDir + @"\NinjaTrader 8\";
            }
        }
	}
}
