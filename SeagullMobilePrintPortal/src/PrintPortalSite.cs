/*
 * Holds the connection settings for one print portal web site and talks to its HTTP endpoints
 * through one static HttpClient shared by every instance. User input goes through
 * GetUrisToTestFromInput, which turns it into candidate root addresses normalized by
 * SanitizeSiteRootUri, and then through ValidateSiteRootUri, which queries the version endpoint
 * and checks the build. Once a site is saved, GetInitialBrowseURI chooses the first page to open
 * from the root-folder and authentication flags, fetching the site data JSON when a folder or a
 * login is involved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Xamarin.Forms;
using System.Threading.Tasks;

namespace Seagull.Mobile.PrintPortal
{
	//Encapsulates settings, methods for connecting to a single BarTender Web Services installation
	public class PrintPortalSite : IEquatable<PrintPortalSite>
	{
		/// <summary>
		/// Lowest builds accepted: below the first the site counts as too old, and below the second
		/// SupportsLinkOS returns false.
		/// </summary>
		private const int MINIMUM_PRINT_PORTAL_BUILD_NUMBER = 3053;
		private const int MINIMUM_LINKOS_BUILD_NUMBER = 3201;
		private const string EXPECTED_PRODUCT_NAME = "BarTenderPrintPortal";
		private const string QUERY_VERSION_RELATIVE_URI = "API/QueryVersion";
		private const string QUERY_SITE_PROPERTIES_RELATIVE_URI = "API/GetMobileApplicationSiteData";
		private const string DEFAULT_ROOT_FOLDER_BROWSE_RELATIVE_PATH = "PrintPortal";
		private const string DEFAULT_ROOT_FOLDER_BROWSE_FROM_ACCOUNT_PAGE_RELATIVE_PATH = "../PrintPortal";
		/// <summary>
		/// The {0} placeholder takes the page to return to after a successful login, and that page
		/// is resolved relative to the Account folder.
		/// </summary>
		private const string LOGIN_PAGE_RELATIVE_URI = "Account/Login?ReturnUrl={0}";
		private const string LOGNAME = "PrintPortalSite";

		public Uri RootSiteURI { get; set; }
		/// <summary>
		/// Gives an empty string rather than null while no root address is set.
		/// </summary>
		public string StringURI => RootSiteURI == null ? string.Empty : RootSiteURI.ToString ();
		public string DisplayName { get; set; }
		public bool EnableAutomaticAuthentication { get; set; }
		public string AuthenticationUsername { get; set; }
		public string AuthenticationPassword { get; set; }
		public bool EnableDefaultRootFolder { get; set; }
		public string DefaultRootFolderName { get; set; }

		static PrintPortalSite ()
		{
			// One handler for all sites, sending the device's default credentials up front, so
			// Windows-authenticated servers can answer without a challenge round trip.
			_httpClient = new HttpClient (new HttpClientHandler { 
				PreAuthenticate = true,
				UseDefaultCredentials = true
			});
			// Caps each request at 30 seconds, so validating an unreachable host fails within that
			// time instead of hanging.
			_httpClient.Timeout = new TimeSpan(0, 0, 30);
		}

		public static Uri SanitizeSiteRootUri(Uri siteRootUri)
		{
			if (siteRootUri == null) {
				return null;
			}

			string uriToTest = siteRootUri.ToString ();

			//Ensure the URI ends in a slash, so that it will be interpreted as a directory if combined with relative addresses
			if (uriToTest.EndsWith ("/") == false) {
				uriToTest += "/";
			}

			Uri sanitizedUri = new Uri (uriToTest);

			// The suffix test ignores case, but the returned address keeps the casing the user
			// typed.
			string lowerCaseUri = uriToTest.ToLowerInvariant ();
			if (lowerCaseUri.EndsWith ("/bartender/printportal/") || lowerCaseUri.EndsWith ("/bartender/admin/")) {
				// Resolving ".." against a directory address drops its last segment, so a pasted
				// portal or admin page address becomes the site root.
				sanitizedUri = new Uri (sanitizedUri, "..");
			}

			return sanitizedUri;
		}

		private static Uri GenerateDefaultURIFromOnlyServerName(string serverName, bool https)
		{
			if (string.IsNullOrWhiteSpace (serverName)) {
				return null;
			}

			try {
				// Strips stray slashes, punctuation and quotes from both ends, so input like
				// "printhost/" or "'printhost'" still builds a valid host.
				serverName = serverName.Trim ('/', '\\', ' ', '.', ',', '\'', '\"', '?', '&', '<', '>');
				string uriFormat = https ? "https://{0}/BarTender" : "http://{0}/BarTender";
				return new Uri (string.Format (uriFormat, serverName), UriKind.Absolute);
			} catch (Exception) {
				// A name that still cannot form an absolute URI yields null, and the caller skips
				// that candidate.
				return null;
			}
		}
			
		/// <summary>
		/// Returns candidate root addresses in the order to try them: just the input itself when it
		/// already parses as an absolute URI, otherwise HTTP before HTTPS under /BarTender/. Blank
		/// input gives an empty list.
		/// </summary>
		public static List<Uri> GetUrisToTestFromInput(string userInput)
		{
			List<Uri> result = new List<Uri> ();

			if (string.IsNullOrWhiteSpace (userInput)) {
				return result;
			}

			userInput = userInput.Trim ();

			//Test to see if user input is already a valid URI
			//If so, do not add any other URIs to the test list
			Uri userInputUri = null;
			Uri.TryCreate (userInput, UriKind.Absolute, out userInputUri);
			if (userInputUri != null) {
				result.Add (SanitizeSiteRootUri (userInputUri));
				return result;
			}

			Uri userInputDefaultHttpUri = SanitizeSiteRootUri (GenerateDefaultURIFromOnlyServerName (userInput, false));
			if (userInputDefaultHttpUri != null) {
				result.Add (userInputDefaultHttpUri);
			}

			Uri userInputDefaultHttpsUri = SanitizeSiteRootUri(GenerateDefaultURIFromOnlyServerName(userInput, true));
			if (userInputDefaultHttpsUri != null) {
				result.Add(userInputDefaultHttpsUri);
			}

			return result;
		}

		public enum AddressTestResults
		{
			Success,
			Invalid,
			TooOld
		}

		/// <summary>
		/// Maps the build number to a result: -1 means no usable answer, and any build from 3053 up
		/// is accepted.
		/// </summary>
		public static async Task<AddressTestResults> ValidateSiteRootUri (Uri rootSiteUri)
		{
			int buildNumber = await PrintPortalSite.TestVersionQueryGetBuildNumber (rootSiteUri);
			if (buildNumber == -1) {
				return AddressTestResults.Invalid;
			} else if (buildNumber == 0 || buildNumber >= MINIMUM_PRINT_PORTAL_BUILD_NUMBER) {
				return AddressTestResults.Success;
			} else {
				return AddressTestResults.TooOld;
			}
		}

		/// <summary>
		/// Shape of the version endpoint's JSON; only these two fields are read.
		/// </summary>
		private class PrintPortalVersionInfo
		{
			public string ProductName { get; set; }
			public int Build { get; set; }
		}

		/// <summary>
		/// Returns null, after logging, when the request fails, the body is empty or
		/// deserialization throws.
		/// </summary>
		public static async Task<PrintPortalSiteServerProperties> GetSiteServerProperties (Uri validatedSiteRootUri)
		{
			ILogging log = Xamarin.Forms.DependencyService.Get<ILogging> ();
			Uri queryUri = new Uri (validatedSiteRootUri, QUERY_SITE_PROPERTIES_RELATIVE_URI);
			try {
				string responseContent = await _httpClient.GetStringAsync (queryUri);
				if (string.IsNullOrEmpty (responseContent)) {
					log.Error (LOGNAME, string.Format ("No content returned for {0}", queryUri));
					return null;
				}
				return JsonConvert.DeserializeObject<PrintPortalSiteServerProperties> (responseContent);
			} catch (Exception ex) {
				log.Exception (LOGNAME, ex);
			}
			return null;
		}

		public async Task<bool> SupportsLinkOS()
		{
			int buildNumber = await PrintPortalSite.TestVersionQueryGetBuildNumber (RootSiteURI);
			return buildNumber == 0 || buildNumber >= MINIMUM_LINKOS_BUILD_NUMBER;
		}
			
		/// <summary>
		/// Picks the start page from two flags. With both off, the portal root is opened directly.
		/// With only authentication, the login page returns to ../PrintPortal. With a root folder,
		/// that folder's browse address from the site data is opened directly, or via login when
		/// authentication is also on.
		/// </summary>
		public async Task<Uri> GetInitialBrowseURI()
		{
			if (this.EnableDefaultRootFolder == false && this.EnableAutomaticAuthentication == false) {
				//Windows Authentication and no Root Folder specified, direct to PrintPortal root
				return new Uri (this.RootSiteURI, DEFAULT_ROOT_FOLDER_BROWSE_RELATIVE_PATH);
			} else {
				PrintPortalSiteServerProperties siteProperties = await GetSiteServerProperties (this.RootSiteURI);
				if (this.EnableDefaultRootFolder == false && this.EnableAutomaticAuthentication == true) {
					//User is requesting to browse anonymously, server uses Forms authentication
					//Use the provided login URI to redirect to the login page, tell it to come back to the root PrintPortal folder on a successful login
					string loginUri = string.Format (LOGIN_PAGE_RELATIVE_URI, DEFAULT_ROOT_FOLDER_BROWSE_FROM_ACCOUNT_PAGE_RELATIVE_PATH);
					// Produces root + "Account/Login?ReturnUrl=../PrintPortal"; the ".." climbs
					// out of Account back to the portal.
					return new Uri (this.RootSiteURI, loginUri);
				} else {
					//Figure out the browse URI the configured Root Folder
					string rootRelativeBrowseURI = string.Empty;
					string rootAbsoluteBrowseURI = string.Empty;
					//Without the site properties no folder is found, and the fallback below is used
					if (siteProperties != null) {
						foreach (PrintPortalRootFolderProperties rootFoldersConfiguration in siteProperties.RootFolders) {
							// Folder names match exactly and case-sensitively, and the first match
							// wins.
							if (rootFoldersConfiguration.Name == this.DefaultRootFolderName) {
								rootRelativeBrowseURI = rootFoldersConfiguration.RelativeBrowseURI;
								rootAbsoluteBrowseURI = rootFoldersConfiguration.AbsoluteBrowseURI;
								break;
							}
						}
					}


					if (this.EnableDefaultRootFolder == true && this.EnableAutomaticAuthentication == false) {
						//User has configured a default root folder, and we aren't using Forms authentication
						//Load content from the specified root folder
						if (string.IsNullOrEmpty (rootAbsoluteBrowseURI) == false) {
							return new Uri (rootAbsoluteBrowseURI);
						}
					} else if (this.EnableDefaultRootFolder == true && this.EnableAutomaticAuthentication == true) {
						//User has configured a default root folder and authentication
						//Use the provided login URI to redirect to the login page, tell it to come back to the root folder on a successful login
						if (string.IsNullOrEmpty (rootRelativeBrowseURI) == false) {
							string loginUri = string.Format (LOGIN_PAGE_RELATIVE_URI, rootRelativeBrowseURI);
							return new Uri (this.RootSiteURI, loginUri);
						}
					}

					// Reached when the named folder is not found or has no address of the kind
					// needed, so the user still lands on the portal root.
					return new Uri (this.RootSiteURI, DEFAULT_ROOT_FOLDER_BROWSE_RELATIVE_PATH);
				}
			}
		}

		/// <summary>
		/// Returns the reported build, or -1 for an empty reply, a different product name, or any
		/// exception, such as a timeout, bad JSON or a null deserialized object.
		/// </summary>
		private static async Task<int> TestVersionQueryGetBuildNumber(Uri rootSiteUri)
		{
			ILogging log = Xamarin.Forms.DependencyService.Get<ILogging> ();
			Uri queryUri = new Uri (rootSiteUri, QUERY_VERSION_RELATIVE_URI);
			int buildNumberToReturn = -1;
			try {
				string responseContent = await _httpClient.GetStringAsync (queryUri);

				if (string.IsNullOrEmpty (responseContent)) {
					log.Error (LOGNAME, string.Format ("No content returned for {0}", queryUri));
					return -1;
				}
				
				PrintPortalVersionInfo versionInfo = JsonConvert.DeserializeObject<PrintPortalVersionInfo> (responseContent);
				if (versionInfo.ProductName != EXPECTED_PRODUCT_NAME) {
					log.Error (LOGNAME, string.Format ("Unexpected product name {0}", versionInfo.ProductName));
					return -1;
				}

				log.Info (LOGNAME, string.Format ("Found Print Portal. ProductName={0}, Build={1}", versionInfo.ProductName, versionInfo.Build));

				buildNumberToReturn = versionInfo.Build;
			} catch (Exception ex) {
				log.Exception (LOGNAME, ex);
				return -1;
			}

			return buildNumberToReturn;
		}

		/// <summary>
		/// Two sites are equal only when all seven saved settings match; Uri's == operator compares
		/// the addresses by value.
		/// </summary>
		public bool Equals(PrintPortalSite other)
		{
			if (other == null)
				return false;

			return this.AuthenticationPassword == other.AuthenticationPassword &&
			this.AuthenticationUsername == other.AuthenticationUsername &&
			this.DefaultRootFolderName == other.DefaultRootFolderName &&
			this.DisplayName == other.DisplayName &&
			this.EnableAutomaticAuthentication == other.EnableAutomaticAuthentication &&
			this.EnableDefaultRootFolder == other.EnableDefaultRootFolder &&
			this.RootSiteURI == other.RootSiteURI;
		}

		private static HttpClient _httpClient;
	}

	/// <summary>
	/// JSON shape of the site data endpoint; of these fields this class reads only RootFolders.
	/// </summary>
	public class PrintPortalSiteServerProperties
	{
		public string SiteName { get; set; }
		public bool AuthenticationEnabled { get; set; }
		public string LoginPageURI { get; set; }
		public List<PrintPortalRootFolderProperties> RootFolders { get; set; }
	}

	/// <summary>
	/// One configured root folder: its display name, plus an absolute address for direct browsing
	/// and a relative one used as a login return target.
	/// </summary>
	public class PrintPortalRootFolderProperties
	{
		public string Name { get; set; }
		public string AbsoluteBrowseURI { get; set; }
		public string RelativeBrowseURI { get; set; }
	}
}
