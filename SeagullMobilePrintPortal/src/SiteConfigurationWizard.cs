using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Seagull.Mobile.PrintPortal
{
	public partial class SiteConfigurationWizard : ContentPage
	{
		
		#region Types

		private enum WizardPages
		{
			ServerURI, ServerName, AutomaticAuthentication, DefaultRootFolder
		}

		#endregion

		#region Fields

		private IModalLoading _loadingDialog;
		private PrintPortalSelectServerPage _parentPage;

		private WizardPages _currentPage;

		private PrintPortalSite _editingSite;
		private string _originalSiteName = string.Empty;

		private PrintPortalSiteServerProperties _serverProperties;
		
		#endregion

		#region Properties

		public bool IsUpdating
		{
			get { return _editingSite != null; }
		}

		public bool ShowFirstRunMessage
		{
			get { return SiteConfigurationWizard_FirstRunNotePanel.IsVisible; }
			set { SiteConfigurationWizard_FirstRunNotePanel.IsVisible = value; }
		}

		/// <summary>
		/// With one root folder there is nothing to choose, so the folder page is skipped.
		/// </summary>
		private bool HasMultipleRootFolders
		{
			get
			{
				return _serverProperties != null &&
				       _serverProperties.RootFolders != null &&
				       _serverProperties.RootFolders.Count > 1;
			}
		}

		private bool SupportsAutomaticAuthentication
		{
			get { return _serverProperties != null && _serverProperties.AuthenticationEnabled; }
		}

		#endregion

		#region Constructors

		public SiteConfigurationWizard(
			PrintPortalSelectServerPage parentPage, PrintPortalSite siteToEdit, bool firstRun)
		{
			InitializeComponent();

			//Set title in toolbar
			Title = Properties.AppResources.BarTenderPrintPortal;

			//Add toolbar button
			var helpToolBarButton = new ToolbarItem { Icon = "toolbar_btbug.png" };
			ToolbarItems.Add(helpToolBarButton);

			//Set properties
			_parentPage = parentPage;
			_editingSite = siteToEdit;
			// The name is captured before the user can edit the entry. Both the duplicate check
			// and the removal in SaveSite rely on the original value.
			_originalSiteName = siteToEdit == null ? string.Empty : siteToEdit.DisplayName;

			//Get necessary services
			_loadingDialog = DependencyService.Get<IModalLoading>(DependencyFetchTarget.GlobalInstance);

			//Pick the beginning screen
			_currentPage = WizardPages.ServerURI;

			//Clear template
			SwitchSpecifyDefaultRootFolder.IsToggled = false;
			// The picker stays disabled until the default folder switch is turned on.
			// SwitchSpecifyDefaultRootFolderChanged keeps the two in step.
			RootFolderPicker.IsEnabled = false;

			//Configure UI based on if we're updating a site
			InitializeModifySiteControlState();

			//Show the first run note if this is the first time running
			ShowFirstRunMessage = firstRun;

			//Set UI for initial screen
			ShowCurrentPage();
		}

		#endregion

		#region Instance Methods

		//Presents/hides pages based on the _currentPage
		private void ShowCurrentPage()
		{
			SiteConfigurationWizard_ServerURIPanel.IsVisible = false;
			SiteConfigurationWizard_ServerNamePanel.IsVisible = false;
			SiteConfigurationWizard_SelectDefaultRootFolderPanel.IsVisible = false;
			SiteConfigurationWizard_SelectAutomaticAuthenticationPanel.IsVisible = false;

			switch (_currentPage)
			{
				case WizardPages.ServerURI:
					SiteConfigurationWizard_ServerURIPanel.IsVisible = true;
					// On first run there is no site list to return to, so Back is disabled here.
					// OnBackButtonClick also ignores it.
					if (ShowFirstRunMessage)
					{
						ButtonBack.IsEnabled = false;
						ButtonBack.Text = Properties.AppResources.Back;
					}
					else
					{
						ButtonBack.IsEnabled = true;
						ButtonBack.Text = Properties.AppResources.Cancel;
					}
					ButtonNext.IsEnabled = true;
					ButtonNext.Text = Properties.AppResources.Next;
					SiteURIValidationError.IsVisible = false;
					SiteURIValidationError.Text = string.Empty;
					break;

				case WizardPages.ServerName:
					SiteConfigurationWizard_ServerNamePanel.IsVisible = true;
					ButtonBack.IsEnabled = true;
					ButtonBack.Text = Properties.AppResources.Back;
					ButtonNext.IsEnabled = true;
					// The button reads Finish exactly when OnNextButtonClick would call SaveSite
					// instead of moving to another page. Keep both in step.
					ButtonNext.Text = (HasMultipleRootFolders || SupportsAutomaticAuthentication)
						? Properties.AppResources.Next 
						: Properties.AppResources.Finish;
					SiteNameValidationError.IsVisible = false;
					SiteNameValidationError.Text = string.Empty;
					break;

				case WizardPages.AutomaticAuthentication:
					SiteConfigurationWizard_SelectAutomaticAuthenticationPanel.IsVisible = true;
					ButtonBack.IsEnabled = true;
					ButtonBack.Text = Properties.AppResources.Back;
					ButtonNext.IsEnabled = true;
					// This must match the AutomaticAuthentication branch of OnNextButtonClick.
					ButtonNext.Text = HasMultipleRootFolders
						? Properties.AppResources.Next
						: Properties.AppResources.Finish;
					break;

				case WizardPages.DefaultRootFolder:
					SiteConfigurationWizard_SelectDefaultRootFolderPanel.IsVisible = true;
					ButtonBack.IsEnabled = true;
					ButtonBack.Text = Properties.AppResources.Back;
					ButtonNext.IsEnabled = true;
					ButtonNext.Text = Properties.AppResources.Finish;
					break;
			}
		}

		//Sets the UI state for modifying an existing site.  Called in the constructor.
		private void InitializeModifySiteControlState()
		{
			if (_editingSite == null)
			{
				return;
			}

			EntrySiteRootURI.Text = _editingSite.RootSiteURI.ToString();
			EntrySiteName.Text = _editingSite.DisplayName;
		}

		//Handles the next button
		[SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
		private async void OnNextButtonClick(object sender, EventArgs args)
		{
			switch (_currentPage)
			{
				//Validate the server URI
				case WizardPages.ServerURI:
					if (!await ValidateServerURIAndGetProperties())
					{
						return;
					}

					//Suggest the server's site name for a new site
					if (!IsUpdating && _serverProperties != null)
					{
						EntrySiteName.Text = _serverProperties.SiteName;
					}
					_currentPage = WizardPages.ServerName;
					ShowCurrentPage();
					break;

				//Validate the site name
				case WizardPages.ServerName:
					var siteNameValid = true;
					if (string.IsNullOrEmpty(EntrySiteName.Text))
					{
						SiteNameValidationError.Text = Properties.AppResources.SiteNameValidationError;
						SiteNameValidationError.IsVisible = true;
						siteNameValid = false;
					}
					else if (!IsUpdating || _originalSiteName != EntrySiteName.Text)
					{
						// The duplicate scan is skipped when an edited site keeps its original
						// name, because otherwise the site's own entry would match and block the
						// save. The match is exact and case-sensitive.
						foreach (var site in _parentPage.ViewModel.Sites)
						{
							if (EntrySiteName.Text != site.DisplayName)
							{
								continue;
							}

							SiteNameValidationError.Text = Properties.AppResources.SiteNameDuplicateError;
							SiteNameValidationError.IsVisible = true;
							siteNameValid = false;
							break;
						}
					}

					//Select next page
					if (!siteNameValid)
					{
						break;
					}

					if (SupportsAutomaticAuthentication)
					{
						_currentPage = WizardPages.AutomaticAuthentication;
						ShowCurrentPage();
					}
					else if (HasMultipleRootFolders)
					{
						_currentPage = WizardPages.DefaultRootFolder;
						ShowCurrentPage();
					}
					else
					{
						SaveSite();
					}
					break;

				case WizardPages.AutomaticAuthentication:
					if (HasMultipleRootFolders)
					{
						_currentPage = WizardPages.DefaultRootFolder;
						ShowCurrentPage();
					}
					else
					{
						SaveSite();
					}
					break;

				case  WizardPages.DefaultRootFolder:
					SaveSite();
					break;
			}
		}

		//Handles the back button
		private async void OnBackButtonClick(object sender, EventArgs args)
		{
			switch (_currentPage)
			{
				case WizardPages.ServerURI:
					if (ShowFirstRunMessage)
					{
						break;
					}
					await Navigation.PopModalAsync();
					break;

				case WizardPages.ServerName:
					_currentPage = WizardPages.ServerURI;
					ShowCurrentPage();
					break;

				case WizardPages.AutomaticAuthentication:
					_currentPage = WizardPages.ServerName;
					ShowCurrentPage();
					break;

				case WizardPages.DefaultRootFolder:
					// Back mirrors the forward path: the authentication page is only skipped when
					// the server does not offer it.
					_currentPage = SupportsAutomaticAuthentication
						? WizardPages.AutomaticAuthentication
						: WizardPages.ServerName;
					ShowCurrentPage();
					break;
			}
		}

		//Updates the UI of the various panes
		private void UpdateUIForSuccessfulURIEntry()
		{
			SiteURIValidationError.IsVisible = false;
			SiteURIValidationError.Text = string.Empty;

			// Auth fields are only reset when the server supports auto sign-in. Otherwise SaveSite
			// ignores them.
			if (SupportsAutomaticAuthentication)
			{
				if (IsUpdating)
				{
					SwitchEnableAutoAuthentication.IsToggled = _editingSite.EnableAutomaticAuthentication;
					EntryUserName.IsEnabled = SwitchEnableAutoAuthentication.IsToggled;
					EntryPassword.IsEnabled = SwitchEnableAutoAuthentication.IsToggled;
					EntryUserName.Text = _editingSite.AuthenticationUsername;
					EntryPassword.Text = _editingSite.AuthenticationPassword;
				}
				else
				{
					SwitchEnableAutoAuthentication.IsToggled = false;
					EntryUserName.IsEnabled = false;
					EntryPassword.IsEnabled = false;
					EntryUserName.Text = string.Empty;
					EntryPassword.Text = string.Empty;
				}
			}

			if (HasMultipleRootFolders)
			{
				RootFolderPicker.Items.Clear();
				foreach (var rootFolder in _serverProperties.RootFolders)
				{
					RootFolderPicker.Items.Add(rootFolder.Name);
				}

				// The saved folder may no longer exist on the server. In that case the default
				// folder is switched off rather than pointing at a missing entry.
				if (IsUpdating &&
					_editingSite.EnableDefaultRootFolder &&
					RootFolderPicker.Items.Contains(_editingSite.DefaultRootFolderName))
				{
					SwitchSpecifyDefaultRootFolder.IsToggled = true;
					RootFolderPicker.IsEnabled = true;
					RootFolderPicker.SelectedIndex = RootFolderPicker.Items.IndexOf(_editingSite.DefaultRootFolderName);
				}
				else
				{
					SwitchSpecifyDefaultRootFolder.IsToggled = false;
					RootFolderPicker.IsEnabled = false;
					// Index 0 always exists because there are more than one folder. It gives the
					// picker a value in case the switch is turned on later.
					RootFolderPicker.SelectedIndex = 0;
				}
			}
		}

		//Returns true if a URI is valid, false if it isn't
		private async Task<bool> ValidateServerURIAndGetProperties()
		{
			//Reset state
			_serverProperties = null;
			SiteURIValidationError.IsVisible = false;

			//Build the URIs we'll be testing
			var urisToTest = PrintPortalSite.GetUrisToTestFromInput(EntrySiteRootURI.Text);

			//If the input's bad, there's no point in contacting the BCE
			if (urisToTest == null || urisToTest.Count == 0)
			{
				SiteURIValidationError.IsVisible = true;
				SiteURIValidationError.Text = Properties.AppResources.AddSiteValidationErrorBadURI;
				return false;
			}

			//Show the loading dialog
			_loadingDialog.Show();

			//Check the URI.  Will set the URI if it's validated against all security settings,
			//or if the site is too old
			var siteTested = false;
			var result = PrintPortalSite.AddressTestResults.Invalid;
			// Candidates are tried in order. Invalid moves on to the next URI, while Success or
			// TooOld stops the loop. Because of that, result holds the outcome of the last URI
			// tried, and only Success lets the wizard continue.
			foreach (var uri in urisToTest)
			{
				//Download the site root and inspect the headers
				result = await PrintPortalSite.ValidateSiteRootUri(uri);

				switch (result)
				{
					case PrintPortalSite.AddressTestResults.Success:
						siteTested = true;

						//Set the Root Site URI and load a list of printers
						EntrySiteRootURI.Text = uri.ToString();

						//Get the printers and folders
						_serverProperties = await PrintPortalSite.GetSiteServerProperties(uri);

						//Update the UI based on our site state
						UpdateUIForSuccessfulURIEntry();
						break;

					// Each failed candidate sets the error again. If a later candidate succeeds,
					// UpdateUIForSuccessfulURIEntry hides the error.
					case PrintPortalSite.AddressTestResults.Invalid:
						SiteURIValidationError.IsVisible = true;
						SiteURIValidationError.Text = Properties.AppResources.AddSiteValidationErrorCouldntConnect;
						break;

					// TooOld still writes the resolved URI back into the entry and stops the
					// search, but it returns false, so the user stays on this page and sees the
					// error.
					case PrintPortalSite.AddressTestResults.TooOld:
						siteTested = true;
						EntrySiteRootURI.Text = uri.ToString();
						SiteURIValidationError.IsVisible = true;
						SiteURIValidationError.Text = Properties.AppResources.AddSiteValidationErrorTooOld;
						break;
				}

				//Break out if we succeeded
				if (siteTested)
				{
					break;
				}
			}

			//Discard the loading dialog
			_loadingDialog.Hide();

			//Return the success state
			return result == PrintPortalSite.AddressTestResults.Success;
		}

		//Creates and stores a PrintPortalSite
		[SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
		private async void SaveSite()
		{
			//Get rid of the old description if we're renaming a site
			if (IsUpdating)
			{
				// This runs before AddSite so that a renamed site leaves no entry under its old
				// name. When the name is unchanged, the old entry is removed and then added back
				// with the new values.
				_parentPage.ViewModel.Settings.RemoveSite(_originalSiteName);
			}

			//Build the object
			var site = new PrintPortalSite();

			//Set the site URI
			site.RootSiteURI = PrintPortalSite.SanitizeSiteRootUri(new Uri(EntrySiteRootURI.Text));
			site.DisplayName = EntrySiteName.Text;

			//Configure automatic login, if present
			if (SupportsAutomaticAuthentication && SwitchEnableAutoAuthentication.IsToggled)
			{
				site.EnableAutomaticAuthentication = true;
				site.AuthenticationUsername = EntryUserName.Text;
				site.AuthenticationPassword = EntryPassword.Text;
			}
			else
			{
				// Credentials are cleared when auto sign-in is off or unsupported, so values typed
				// earlier are not stored.
				site.EnableAutomaticAuthentication = false;
				site.AuthenticationUsername = string.Empty;
				site.AuthenticationPassword = string.Empty;
			}

			// SelectedIndex is -1 when nothing is chosen, so it is checked before indexing Items.
			if (HasMultipleRootFolders &&
				SwitchSpecifyDefaultRootFolder.IsToggled &&
				RootFolderPicker.SelectedIndex > -1)
			{
				site.EnableDefaultRootFolder = true;
				site.DefaultRootFolderName = RootFolderPicker.Items[RootFolderPicker.SelectedIndex];
			}
			else
			{
				// The folder name is cleared whenever the choice does not apply, including servers
				// with only one root folder.
				site.EnableDefaultRootFolder = false;
				site.DefaultRootFolderName = string.Empty;
			}

			//Add the Site to the list
			_parentPage.ViewModel.Settings.AddSite(site);
			_parentPage.RebindSiteList();

			//Dismiss the UI
			await Navigation.PopModalAsync();

			//If this site selection / site addition is the first, load the site right away
			if (ShowFirstRunMessage && _parentPage.ViewModel.Settings.SiteCount == 1)
			{
				_parentPage.LaunchCurrentSite();
			}
		}

		//Handler for the automatic authentication state change
		private void SwitchEnableAutoAuthenticationChanged(object sender, EventArgs args)
		{
			EntryUserName.IsEnabled = SwitchEnableAutoAuthentication.IsToggled;
			EntryPassword.IsEnabled = SwitchEnableAutoAuthentication.IsToggled;
		}

		//Handler for the default root folder change
		private void SwitchSpecifyDefaultRootFolderChanged(object sender, EventArgs args)
		{
			RootFolderPicker.IsEnabled = SwitchSpecifyDefaultRootFolder.IsToggled;
		}

		#endregion
	}
}
