/*
 * Holds the app's settings and device facts in static fields, with read/write properties over them
 * and path properties that join a fixed file or folder name onto the store or install base on
 * every read. The constructor sets the build version, file and folder names, the launcher path,
 * OEM and platform data, and a display default based on the screen. InitConfig settles the storage
 * folder, creates its subfolders and gathers device identifiers from TAPI, system parameters,
 * override text files and a hash. Deserialize loads saved settings from an HKEY_CURRENT_USER
 * registry key, or moves a legacy XML file into that key. Serialize writes the settings back,
 * falling back to an XML file when the key cannot be created.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;

using Microsoft.Win32;
using Microsoft.WindowsMobile.Status;

namespace SyvoRia
{
	/// <summary>
	/// Class to contain current app configuration settings
	/// </summary>
    [Serializable]
    public class MC_Config
    {

		//////////////////////////////////////////////////////////////////
		// Private Constants
		//////////////////////////////////////////////////////////////////

		// The value for SN_PHONEROAMING_BITMASK equals 0x200 (512) 
		// and is used in this code to determine roaming status via 
		// state notification.
		// We NEED to bit mask for this value to determine roaming status.
		private const int SN_PHONEROAMING_BITMASK = 0x0200;

		//Upper bound for _AutoUpdateOffset (3600 = 1 hour in seconds)
		private const int MAX_AUTOUPDATEOFFSET = 3600;

		// Registry Settings
		private const string SETTINGS_REGISTRY_KEY_NAME = "Software\\DratarelClient\\Settings";
		/// <summary>
		/// Serialize writes under these names and Deserialize matches them as case labels, so
		/// changing a string leaves values saved under the old name unread; a stored name with no
		/// matching case is ignored on load.
		/// </summary>
		private const string SETTING_VALUE_YOMOUSERID = "DratarelUserId";
		private const string SETTING_VALUE_YOMODEVICEID = "DratarelDeviceId";
		private const string SETTING_VALUE_LATESTMOBILEVERSION = "LatestMobileVersion";
		private const string SETTING_VALUE_LATESTIGNOREDVERSION = "LatestIgnoredVersion";
		private const string SETTING_VALUE_TWITTERUSERNAME = "TwitterUsername";
		private const string SETTING_VALUE_STOREDIR = "StoreDir";
		private const string SETTING_VALUE_NEWSTORELOCATION = "NewStoreLocation";
		private const string SETTING_VALUE_EMAILADDRESS = "EmailAddress";
		private const string SETTING_VALUE_PHONENUMBER = "PhoneNumber";
		private const string SETTING_VALUE_MANUFACTURE = "Manufacture";
		private const string SETTING_VALUE_MODEL = "Model";
		private const string SETTING_VALUE_REVISION = "Revision";
		private const string SETTING_VALUE_SERIALNUMBER = "SerialNumber";
		private const string SETTING_VALUE_SUBSCRIBERID = "SubscriberID";
		private const string SETTING_VALUE_USEEXTERNALBROWSER = "UseExternalBrowser";
		private const string SETTING_VALUE_AUTOUPDATEONROAMINGDISABLED = "AutoUpdateOnRoamingDisabled";
		private const string SETTING_VALUE_AUTOUPDATEDISABLED = "AutoUpdateDisabled";
		private const string SETTING_VALUE_SHOWARTICLESASEXTENDED = "ShowArticlesAsExtended";
		private const string SETTING_VALUE_LICENSEACCEPTED = "LicenseAccepted";
		private const string SETTING_VALUE_FIRSTUPDATEDIALOGSHOWED = "FirstUpdateDialogShowed";
		private const string SETTING_VALUE_AUTOUPDATEHNOFIFY = "AutoUpdateHNofify";
		private const string SETTING_VALUE_AUTOUPDATEOFFSET = "AutoUpdateOffset";
		private const string SETTING_VALUE_AUTOUPDATEOFFSETFROMSERVER = "AutoUpdateOffsetFromServer";
		private const string SETTING_VALUE_CHECKFORLATESTVERSION = "CheckForLatestVersion";
		private const string SETTING_VALUE_YOMOTWITTERENABLED = "DratarelTwitterEnabled";
		private const string SETTING_VALUE_DEBUGLOGGINGENABLED = "DebugLoggingEnabled";

		/// <summary>
		/// Subkeys that hold list entries as values named by their index, "0", "1", "2" and so on;
		/// on load only the string data is collected and the names are not used.
		/// </summary>
		private const string SETTING_SUBKEY_TOBEDELETED = "ToBeDeleted";
		private const string SETTING_SUBKEY_PLUGINFEEDS = "PluginFeeds";

		//////////////////////////////////////////////////////////////////
		// Public Data members
		//////////////////////////////////////////////////////////////////
		public enum ACLineStatus : byte
		{
			/// <summary>
			/// Values of the one-byte AC line field filled in by GetSystemPowerStatusEx2;
			/// IsPowerConnected treats Unknown, like any value other than Online, as not connected.
			/// </summary>
			Offline = 0x00,
			Online = 0x01,
			Unknown = 0xFF
		}

		/// <summary>
		/// Passed by reference to the native power call along with Marshal.SizeOf of itself as the
		/// length, so field order and each field's size must match the native structure;
		/// ACLineStatus is declared over byte so that it takes one byte here.
		/// </summary>
		public struct PowerStatus
		{
			public ACLineStatus ACLineStatus;
			public byte BatteryFlag;
			public byte BatteryLifePercent;
			public byte Reserved1;
			public int BatteryLifeTime;
			public int BatteryFullLifeTime;
			public byte Reserved2;
			public byte BackupBatteryFlag;
			public byte BackupBatteryLifePercent;
			public byte Reserved3;
			public int BackupBatteryLifeTime;
			public int BackupBatteryFullLifeTime;
			public int BatteryVoltage;
			public int BatteryCurrent;
			public int BatteryAverageCurrent;
			public int BatteryAverageInterval;
			public int BatterymAHourConsumed;
			public int BatteryTemperature;
			public int BackupBatteryVoltage;
			public byte BatteryChemistry;
		}

		/// <summary>
		/// Static like the other settings, so the platform chosen in the constructor is what
		/// PlatformType reports on every instance.
		/// </summary>
		static private WMPlatform _PlatformType;

		/// <summary>
		/// Use this to obtain runtime power status on devices.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint = "GetSystemPowerStatusEx2", SetLastError = true)]
		private static extern int GetSystemPowerStatus(ref PowerStatus powerStatus, int length, bool update);

        /// <summary>
        /// Constructor for MC_Config class. All class variables are declared statically.
        /// </summary>
		public MC_Config()
		{
			//The timer is being used to track app startup performance in development
			MC_Counter counter = new MC_Counter("MC_Config");

			Version version = Assembly.GetExecutingAssembly().GetName().Version;
			MC_Config._version = version.Major.ToString() + "." + version.Minor.ToString() + "." + version.Build.ToString();

			counter.CheckPoint("BuildVersion");

			// Empty strings, not null, so Serialize writes these two values even before anything
			// has been loaded; Deserialize replaces them when the registry holds them.
			_LatestMobileVersion = "";
			_LatestIgnoredVersion = "";

			// Configuration file paths
			_serverActionQueueXmlFile = "ServerActionQueue.xml";
			_subscriptionsXmlFile = "MySubscriptions.xml";
			_SummarySubscriptionsXmlFile = "SUMMARY_MySubscriptions.xml";
			_ads = "ads.xml";
			_bundleDBFile = "bundles.cdb";
			_feedSummaryDBFile = "feeds.cdb";
			// Names with a leading slash are appended to a folder base (install base, StoreDir or
			// DBDir) by the path properties, while the names above have none and are appended
			// straight to the store base.
			_confFileName = "/DrataRelConf.xml";
			_ReadDBPath = "/ReadDB.cdb";
			_PolicyDBPath = "/PolicyDB.xml";
			_StoreDBPath = "/StoreDB.xml";
			_StatisticsDBPath = "/DratarelInfo.dat";
			_errorsDBPath = "/ErrorsDB.xml";
			_HelpPath = "/DratarelHelp.html";

			// Configuration directories
			_logDir = "logs";
            // Folder names end with a slash because the getters join them directly onto _storebase
            // or _installbase with no separator of their own.
            _PodDir = "SyvoFen/";
			_SummaryDir = "DratarelFeeds/";
			_DescriptionDir = "Descriptions/";
			_DBDir = "DratarelMeta/";
			_ImagesDir = "Images/";
			_FavIconsDir = "FavIcons/";
            _HelpDir = "/Help/";
            _DefaultContentDir = "/DefaultContent";

			counter.CheckPoint("Strings");

			// The config file path starts out in the install folder; FindAndSetBasePath later
			// repoints _confFilePath into StoreDir, and Serialize and Deserialize use whichever
			// value is current.
			_installbase = MC_StorageManager.GetInstallationFolderPath();
			_confFilePath = _installbase + _confFileName;
			_tmpSummaryDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/";

			// The buffer gets MAX_PATH characters of capacity for the Program Files path written
			// by the shell call.
			StringBuilder sb = new StringBuilder(WinApi.MAX_PATH);
			WinApi.SHGetSpecialFolderPath(IntPtr.Zero, sb, WinApi.CSIDL_PROGRAM_FILES, false);

			counter.CheckPoint("Special Folder Paths");

			// If no launcher exists at the shell-reported location, the fixed path below is used
			// instead, without checking that it exists either.
			_DratarelLauncherPath = sb.ToString() + "/SyvoFen/DratarelLauncher.exe";

			// Keep this around just in case it was moved to the undocumented default path
			if (!File.Exists(_DratarelLauncherPath))
				_DratarelLauncherPath = @"\Program Files\SyvoFen\DratarelLauncher.exe";

			// Placeholder that stays unless get_device_info, run from InitConfig, reads a long or
			// short operator name over TAPI.
			_phoneOperatorName = "Unknown";

			counter.CheckPoint("PhoneOperatorName");

			// A case-insensitive substring match against any of the three model strings forces the
			// external browser and sets the BJFamily flag; a UseExternalBrowser value loaded later
			// by Deserialize replaces this choice.
			_phoneOEMInfo = MC_WinAPIHelper.GetOEMInfo();
			if ((PhoneOEMInfo.IndexOf("SGH-i607", StringComparison.OrdinalIgnoreCase) >= 0) ||
				(PhoneOEMInfo.IndexOf("SGH-i600", StringComparison.OrdinalIgnoreCase) >= 0) ||
				(PhoneOEMInfo.IndexOf("SGH-i617", StringComparison.OrdinalIgnoreCase) >= 0))
			{
				_UseExternalBrowser = true;  // Always use external browser on BreadBoard OS - it can't handle our
				// super-simple web browser control
				_isRunningOnBJFamily = true;
			}

			counter.CheckPoint("GetOEMInfo");

			// Registry.GetValue returns the "" default when the Platform key or its Name value is
			// absent.
			_phonePlatformInfo = (string)(Registry.GetValue(@"HKEY_LOCAL_MACHINE\Platform", "Name", ""));
			string platformName = MC_WinAPIHelper.GetPlatformName();
			_osVersion = platformName + "; " + Environment.OSVersion.Version.ToString();

			// The comparison ignores case: "PocketPC" or "pocketpc" gives Professional, and any
			// other name, including an empty one, gives Standard.
			if (String.Compare(platformName, "PocketPC", true) == 0)
				_PlatformType = WMPlatform.Professional;
			else
				_PlatformType = WMPlatform.Standard;

			// Check to see if we have a large screen with a high aspect ratio (High-res screen for Mobile Media show tools)
			//
			// If so - set show articles default mode to Extended
			//
			int LargestAxis = Math.Max(Screen.PrimaryScreen.Bounds.Height, Screen.PrimaryScreen.Bounds.Width);
			int SmallestAxis = Math.Min(Screen.PrimaryScreen.Bounds.Height, Screen.PrimaryScreen.Bounds.Width);

			double AspectRatio = (double)LargestAxis / (double)SmallestAxis;
			// Example: a 240x320 screen gives 320/240 = 1.33 with a largest side of 320, so
			// neither test passes and the Magnifier default stays. A 480x800 screen gives 1.67 and
			// a 640x480 screen reaches 640, so both switch to AllExtended.
			if ((AspectRatio > 1.35) || (LargestAxis >= 640))
			{
				_ShowArticlesMode = ArticleListMode.AllExtended;
			}
		}

		/// <summary>
		/// Returns the file's first line untrimmed; an empty file gives null because ReadLine
		/// returns null at end of stream, and a read failure is logged and gives "". InitConfig
		/// assigns whatever comes back, so an unreadable override file still replaces the value
		/// gathered earlier.
		/// </summary>
		private string GetAltPhoneInfo(string file)
		{
			/*
			 * This function is used to retrieve alternate Phone number, Subscriber ID,
			 * and Serial Number (IMEI).  It should only be used when these values do
			 * not already exist on the device.
			 */
			try
			{
				using (StreamReader sr = new StreamReader(file))
				{
					string info = sr.ReadLine();
					sr.Close();
					return info;
				}
			}
			catch (Exception exception)
			{
				MC_Logger.logException(exception.ToString(), "Cannot access phone number from file, permission problem?");
				return "";
			}
		}

		/// <summary>
		/// Gathers device data in an order where later sources win over earlier ones. TAPI values
		/// come first, then system parameter strings for manufacturer and model, then the Alt*.txt
		/// override files in StoreDir, then the device unique ID as a last-resort serial. The
		/// result ends in the hash kept in MobUA.
		/// </summary>
		public void InitConfig()
		{
			// Runs first because the override files below are looked up under StoreDir, which this
			// call fills in and creates when it is empty or missing.
			FindAndSetBasePath();

			MC_Counter counter = new MC_Counter("InitConfig()");

			string phoneNumber = "";

			// Manufacturer, model, revision, serial and subscriber go straight into the static
			// fields through ref; the phone number goes to a local so it replaces _phoneNumber
			// only when non-empty. If TAPI fails partway, fields not yet reached keep their
			// previous values.
			get_device_info(ref _manufacture, ref _model,
				ref _revision, ref _serialNumber,
				ref _subscriberID, ref phoneNumber);

			if ((phoneNumber == null) || (phoneNumber.Length == 0))
			{
				// NOTES:
				// The built-in way to obtain the phone number does not
				// always appear to work depending on the cell carrier/phone.
				//
				// Fall back to the SMS helper to obtain the phone number.

				SMS sms = new SMS();
				phoneNumber = sms.GetPhoneNumber();
			}

			// If we got a phone number, use it.
			if ((phoneNumber != null) && (phoneNumber.Length > 0))
			{
				// When both sources come back empty, any earlier _phoneNumber, such as one loaded
				// by Deserialize, is left untouched.
				_phoneNumber = phoneNumber;
			}

			counter.CheckPoint("1");

			counter.CheckPoint("2");

			StringBuilder oemInfo = new StringBuilder(256);
			StringBuilder platformName = new StringBuilder(256);

			// A nonzero return means the call succeeded; even then the string is used only when
			// non-empty, so the TAPI manufacturer stays when the system string is blank.
			if (WinApi.SystemParametersInfo(WinApi.SPI_GETPLATFORMMANUFACTURER, oemInfo.Capacity, oemInfo, 0) != 0)
			{
				if (oemInfo.Length > 0)
					_manufacture = oemInfo.ToString();
			}

			// The OEM info query is tried only when the platform name query fails outright; a
			// successful but empty platform name keeps the TAPI model without trying OEM info.
			if (WinApi.SystemParametersInfo(WinApi.SPI_GETPLATFORMNAME, platformName.Capacity, platformName, 0) != 0)
			{
				if (platformName.Length > 0)
					_model = platformName.ToString();
			}
			else if (WinApi.SystemParametersInfo(WinApi.SPI_GETOEMINFO, platformName.Capacity, platformName, 0) != 0)
			{
				if (platformName.Length > 0)
					_model = platformName.ToString();
			}

			counter.CheckPoint("3");

			// If an alternate phone number exists, use it.
			string AltPhoneFile = StoreDir + "AltPhoneNumber.txt";
			// Each override file sits at StoreDir plus a fixed name and takes precedence over
			// every value found above, even when its content is empty.
			if (File.Exists(AltPhoneFile))
				_phoneNumber = GetAltPhoneInfo(AltPhoneFile);

			// If an alternate SIMID (SubscriberID) exists, use it.
			string AltSimIDFile = StoreDir + "AltIMSINumber.txt";
			if (File.Exists(AltSimIDFile))
				_subscriberID = GetAltPhoneInfo(AltSimIDFile);

			// If an alternate IMEI (SerialNumber) exists, use it.
			string AltDeviceIDFile = StoreDir + "AltIMEINumber.txt";
			if (File.Exists(AltDeviceIDFile))
				_serialNumber = GetAltPhoneInfo(AltDeviceIDFile);

			// If can't get any device ID, use the device unique ID.
			if (_serialNumber == null || _serialNumber.Length == 0)
			{
				// The device unique ID is used only when serial, phone number and subscriber ID
				// are all empty; a device with a phone number but no serial keeps an empty serial.
				if (_phoneNumber == null || _phoneNumber.Length == 0)
				{
					if (_subscriberID == null || _subscriberID.Length == 0)
					{
						_serialNumber = MC_WinAPIHelper.GetDeviceUniqueID();
					}
				}
			}

			counter.CheckPoint("4");

			// Without a user ID the hash covers phone number, subscriber ID and serial
			// concatenated, with any null part treated as an empty string by C#. Once a user ID
			// exists the input switches to device ID plus user ID, so MobUA changes value from
			// then on.
			if ((this.DratarelUserId == null) || (this.DratarelUserId.Length == 0))
				_mob_ua = DataTools.GetHash(this.PhoneNumber + this.SubscriberID + this.SerialNumber);
			else
				_mob_ua = DataTools.GetHash(this.DratarelDeviceId + this.DratarelUserId);

			counter.CheckPoint("5");

			counter.Stop();
			counter.LogTimer();
		}

		/// <summary>
		/// Determines if config is running from a USB card or File System Device
		/// </summary>
		private bool FindAndSetBasePath()
		{
			// Returns true when StoreDir was settled and exists; a failure in that step is logged,
			// and the subfolder creation below still runs with StoreDir as it stood.
			bool foundMediaShowInstall = false;

			try
			{
				// A saved StoreDir that no longer exists is replaced with the storage manager's
				// default folder.
				if ((StoreDir == null) || (StoreDir.Length == 0) || (!Directory.Exists(StoreDir)))
				{
					StoreDir = MC_StorageManager.GetStorageFolderPath(null);
				}

				if (!Directory.Exists(StoreDir))
					Directory.CreateDirectory(StoreDir);

				foundMediaShowInstall = true;
			}
			catch (Exception e)
			{
				MC_Logger.logException(e.ToString(), "ERROR Directory.Exists failed finding install directory");
			}

			// From here on the config file path points into StoreDir rather than the install
			// folder the constructor chose.
			_confFilePath = StoreDir + _confFileName;

			// Each of these paths comes from StoreDir through the getters, so these steps must
			// follow the StoreDir assignment above; they sit outside the try, so a failure here
			// propagates to the caller.
			if (!Directory.Exists(LogDir))
				Directory.CreateDirectory(LogDir);

			if (!Directory.Exists(PodDir))
				Directory.CreateDirectory(PodDir);
			if (!Directory.Exists(SummaryDir))
				Directory.CreateDirectory(SummaryDir);
			if (!Directory.Exists(DescriptionDir))
				Directory.CreateDirectory(DescriptionDir);
			if (!Directory.Exists(DBDir))
				Directory.CreateDirectory(DBDir);
			if (!Directory.Exists(ImagesDir))
				Directory.CreateDirectory(ImagesDir);
			if (!Directory.Exists(FavIconsDir))
				Directory.CreateDirectory(FavIconsDir);

			return foundMediaShowInstall;
		}

		/// <summary>
		/// Saves MC_Config into registry and file system.
		/// </summary>
		public void Serialize()
		{
			// Declared outside the try so the finally block can close every opened key and the
			// writer, whichever step fails.
			StreamWriter tw = null;
			RegistryKey settingsKey = null;
			RegistryKey toBeDeletedKey = null;
			RegistryKey pluginFeedsKey = null;

			try
			{
				// Attempt to save as registry key if we have write access
				settingsKey = Registry.CurrentUser.CreateSubKey(SETTINGS_REGISTRY_KEY_NAME);
				// CreateSubKey opens the key if it exists and creates it otherwise; the XML file
				// branch below runs only when it returns null.
				if (settingsKey != null)
				{
					// Null strings are skipped and leave any value already stored under that name,
					// while empty strings are written and overwrite it.
					if (_DratarelUserId != null)
						settingsKey.SetValue(SETTING_VALUE_YOMOUSERID, _DratarelUserId);

					if (_DratarelDeviceId != null)
						settingsKey.SetValue(SETTING_VALUE_YOMODEVICEID, _DratarelDeviceId);

					if (_LatestMobileVersion != null)
						settingsKey.SetValue(SETTING_VALUE_LATESTMOBILEVERSION, _LatestMobileVersion);

					if (_LatestIgnoredVersion != null)
						settingsKey.SetValue(SETTING_VALUE_LATESTIGNOREDVERSION, _LatestIgnoredVersion);

					if (_TwitterUserName != null)
						settingsKey.SetValue(SETTING_VALUE_TWITTERUSERNAME, _TwitterUserName);

					if (_storebase != null)
						settingsKey.SetValue(SETTING_VALUE_STOREDIR, _storebase);

					// Unlike the other strings, a null store location removes the stored value
					// (false means a missing value is not an error), so a move already handled by
					// MoveSyvoFenData is not loaded again.
					if (_newStoreLocation != null)
						settingsKey.SetValue(SETTING_VALUE_NEWSTORELOCATION, _newStoreLocation);
					else
						settingsKey.DeleteValue(SETTING_VALUE_NEWSTORELOCATION, false);

					if (_emailAddress != null)
						settingsKey.SetValue(SETTING_VALUE_EMAILADDRESS, _emailAddress);

					if (_phoneNumber != null)
						settingsKey.SetValue(SETTING_VALUE_PHONENUMBER, _phoneNumber);
					if (_manufacture != null)
						settingsKey.SetValue(SETTING_VALUE_MANUFACTURE, _manufacture);
					if (_model != null)
						settingsKey.SetValue(SETTING_VALUE_MODEL, _model);
					if (_revision != null)
						settingsKey.SetValue(SETTING_VALUE_REVISION, _revision);
					if (_serialNumber != null)
						settingsKey.SetValue(SETTING_VALUE_SERIALNUMBER, _serialNumber);
					if (_subscriberID != null)
						settingsKey.SetValue(SETTING_VALUE_SUBSCRIBERID, _subscriberID);

					// Booleans are stored as DWORD 1 or 0 and the display mode as its integer
					// value; Deserialize reads them back with (int) casts, so they must stay
					// DWORDs.
					settingsKey.SetValue(SETTING_VALUE_AUTOUPDATEONROAMINGDISABLED, this.AutoUpdateOnRoamingDisabled ? 1 : 0, RegistryValueKind.DWord);
					settingsKey.SetValue(SETTING_VALUE_AUTOUPDATEDISABLED, this.AutoUpdateDisabled ? 1 : 0, RegistryValueKind.DWord);
					settingsKey.SetValue(SETTING_VALUE_SHOWARTICLESASEXTENDED, (int)this.ShowArticlesMode, RegistryValueKind.DWord);
					settingsKey.SetValue(SETTING_VALUE_LICENSEACCEPTED, this.LicenseAccepted ? 1 : 0, RegistryValueKind.DWord);
					settingsKey.SetValue(SETTING_VALUE_CHECKFORLATESTVERSION, this.CheckForLatestVersion ? 1 : 0, RegistryValueKind.DWord);
					settingsKey.SetValue(SETTING_VALUE_FIRSTUPDATEDIALOGSHOWED, this.FirstUpdateDialogShowed ? 1 : 0, RegistryValueKind.DWord);
					settingsKey.SetValue(SETTING_VALUE_USEEXTERNALBROWSER, _UseExternalBrowser ? 1 : 0, RegistryValueKind.DWord);
					settingsKey.SetValue(SETTING_VALUE_AUTOUPDATEHNOFIFY, _AutoUpdateHNofify, RegistryValueKind.DWord);
					// Reading through the property rather than the field means an out-of-range
					// offset, such as the initial -1, is replaced with a new random value before
					// it is written.
					settingsKey.SetValue(SETTING_VALUE_AUTOUPDATEOFFSET, this.AutoUpdateOffset, RegistryValueKind.DWord);
					settingsKey.SetValue(SETTING_VALUE_AUTOUPDATEOFFSETFROMSERVER, _IsAutoUpdateOffsetFromServer ? 1 : 0, RegistryValueKind.DWord);
					settingsKey.SetValue(SETTING_VALUE_YOMOTWITTERENABLED, _DratarelTwitterEnabled ? 1 : 0, RegistryValueKind.DWord);
					settingsKey.SetValue(SETTING_VALUE_DEBUGLOGGINGENABLED, _DebugLoggingEnabled ? 1 : 0, RegistryValueKind.DWord);

					// Clear and rewrite the "to be deleted" sub-key
					RegistryKey tbd = settingsKey.OpenSubKey(SETTING_SUBKEY_TOBEDELETED, false);
					// The whole subkey is deleted before rewriting so entries from a longer
					// earlier list do not survive; a list that shrank from 5 to 2 would otherwise
					// leave values "2" to "4" behind. The read handle is closed before the tree is
					// deleted.
					if (tbd != null)
					{
						tbd.Close();
						settingsKey.DeleteSubKeyTree(SETTING_SUBKEY_TOBEDELETED);
					}

					toBeDeletedKey = settingsKey.CreateSubKey(SETTING_SUBKEY_TOBEDELETED);
					if (toBeDeletedKey != null)
					{
						// Each entry is stored under its index as the value name, with ToString
						// applied to it.
						for (int i = 0; i < this.ToBeDeletedList.Count; i++)
						{
							toBeDeletedKey.SetValue(i.ToString(), this.ToBeDeletedList[i].ToString());
						}
					}

					// Clear and rewrite plugin feeds list
					tbd = settingsKey.OpenSubKey(SETTING_SUBKEY_PLUGINFEEDS);
					// Same delete-and-recreate as above, for the plugin feed list.
					if (tbd != null)
					{
						tbd.Close();
						settingsKey.DeleteSubKeyTree(SETTING_SUBKEY_PLUGINFEEDS);
					}

					pluginFeedsKey = settingsKey.CreateSubKey(SETTING_SUBKEY_PLUGINFEEDS);
					if (pluginFeedsKey != null)
					{
						for (int i = 0; i < this.PluginFeedList.Count; i++)
						{
							pluginFeedsKey.SetValue(i.ToString(), this.PluginFeedList[i].ToString());
						}
					}
				}
				else
				{
					// Could not write config values to the registry, fallback to the file system
					string tmpPath = DataTools.CreateTmpFilePath(_confFilePath);
					// Any leftover temporary file is removed first; the XML is written to the
					// temporary path and moved over the config path only after the writer has been
					// flushed and closed.
					MC_StorageManager.SafeDelete(tmpPath);

					// XmlSerializer writes the public read/write properties not marked XmlIgnore;
					// since they read static fields, the file holds the shared settings, while
					// read-only path properties are left out.
					XmlSerializer ser = new XmlSerializer(this.GetType());

					tw = File.CreateText(tmpPath);
					ser.Serialize(tw, this);
					tw.Flush();
					tw.Close();
					// Cleared so the finally block does not close the writer a second time.
					tw = null;

					MC_StorageManager.SafeMove(tmpPath, _confFilePath);
				}

			}
			catch (Exception exception)
			{
				// Failures are logged and not rethrown, so the caller gets no signal of whether
				// anything was saved.
				MC_Logger.logException(exception.ToString(), "Error serializing MC_Config object");
			}
			finally
			{
				if (toBeDeletedKey != null)
					toBeDeletedKey.Close();

				if (pluginFeedsKey != null)
					pluginFeedsKey.Close();

				if (settingsKey != null)
					settingsKey.Close();

				if (tw != null)
				{
					tw.Flush();
					tw.Close();
					tw = null;
				}
			}
		}

		/// <summary>
		/// Loads configuration from the legacy file or from the registry
		/// </summary>
		public void Deserialize()
		{
			// A legacy XML file, when present, takes priority and is migrated: it is read, written
			// to the registry by Serialize, then deleted, so the next call reads the registry.
			// Without the file, only value names present under the key are read, and every other
			// setting keeps its current static value. The offset range check at the end runs on
			// every path, including after a logged failure.
			RegistryKey settingsKey = null;
			RegistryKey toBeDeletedKey = null;
			RegistryKey pluginFeedsKey = null;

			try
			{
				if (File.Exists(_confFilePath))
				{
					StreamReader sr = null;

					try
					{
						XmlSerializer ser = new XmlSerializer(typeof(MC_Config));

						sr = File.OpenText(_confFilePath);
						// XmlSerializer builds a new MC_Config and assigns each element through
						// the public setters, which write the static fields, so the loaded values
						// take effect without the returned object being used.
						MC_Config conf = (MC_Config)ser.Deserialize(sr);
						sr.Close();
					}
					catch (Exception exception)
					{
						MC_Logger.logException(exception.ToString(), "Error loading config file. Starting clean config...");

						if (sr != null)
							sr.Close();

						// A file that cannot be parsed is deleted and the constructor runs again,
						// reassigning the values it sets; Serialize still runs afterwards, so the
						// registry receives the current settings.
						File.Delete(_confFilePath);
						MC_Config conf = new MC_Config();
					}

					// Save this file back into registry from flatfile
					Serialize();

					// And delete the old flatfile since it is not used anymore
					MC_StorageManager.SafeDelete(_confFilePath);
				}
				else
				{
					// Check the registry first for saved config variables
					settingsKey = Registry.CurrentUser.OpenSubKey(SETTINGS_REGISTRY_KEY_NAME);
					// A missing key leaves every default in place.
					if (settingsKey != null)
					{
						string[] vals = settingsKey.GetValueNames();
						foreach (string s in vals)
						{
							// Only names that exist are enumerated, so the GetValue defaults
							// matter only if a value vanishes between listing and reading. A value
							// of another type under a boolean or integer name makes its (int) cast
							// throw, which ends the whole load at the outer catch.
							switch (s)
							{
								case SETTING_VALUE_YOMOUSERID:
									this.DratarelUserId = (string)settingsKey.GetValue(s, this.DratarelUserId);
									break;
								case SETTING_VALUE_YOMODEVICEID:
									this.DratarelDeviceId = (string)settingsKey.GetValue(s, this.DratarelDeviceId);
									break;
								case SETTING_VALUE_LATESTMOBILEVERSION:
									this.LatestMobileVersion = (string)settingsKey.GetValue(s, this.LatestMobileVersion);
									break;
								case SETTING_VALUE_LATESTIGNOREDVERSION:
									this.LatestIgnoredVersion = (string)settingsKey.GetValue(s, this.LatestIgnoredVersion);
									break;
								case SETTING_VALUE_TWITTERUSERNAME:
									this.TwitterUserName = (string)settingsKey.GetValue(s, this.TwitterUserName);
									break;
								case SETTING_VALUE_STOREDIR:
									this.StoreDir = (string)settingsKey.GetValue(s, this.StoreDir);
									break;
								case SETTING_VALUE_NEWSTORELOCATION:
									this.NewStoreLocation = (string)settingsKey.GetValue(s, this.NewStoreLocation);
									break;
								case SETTING_VALUE_EMAILADDRESS:
									this.EmailAddress = (string)settingsKey.GetValue(s, this.EmailAddress);
									break;
								case SETTING_VALUE_PHONENUMBER:
									this.PhoneNumber = (string)settingsKey.GetValue(s, this.PhoneNumber);
									break;
								case SETTING_VALUE_MANUFACTURE:
									this.Manufacture = (string)settingsKey.GetValue(s, this.Manufacture);
									break;
								case SETTING_VALUE_MODEL:
									this.Model = (string)settingsKey.GetValue(s, this.Model);
									break;
								case SETTING_VALUE_REVISION:
									this.Revision = (string)settingsKey.GetValue(s, this.Revision);
									break;
								case SETTING_VALUE_SERIALNUMBER:
									this.SerialNumber = (string)settingsKey.GetValue(s, this.SerialNumber);
									break;
								case SETTING_VALUE_SUBSCRIBERID:
									_subscriberID = (string)settingsKey.GetValue(s, _subscriberID);
									break;
								case SETTING_VALUE_USEEXTERNALBROWSER:
									// Convert.ToBoolean maps a stored 0 to false and any other
									// integer to true.
									_UseExternalBrowser = Convert.ToBoolean((int)settingsKey.GetValue(s, _UseExternalBrowser ? 1 : 0));
									break;
								case SETTING_VALUE_AUTOUPDATEONROAMINGDISABLED:
									this.AutoUpdateOnRoamingDisabled = Convert.ToBoolean((int)settingsKey.GetValue(s, this.AutoUpdateOnRoamingDisabled ? 1 : 0));
									break;
								case SETTING_VALUE_AUTOUPDATEDISABLED:
									this.AutoUpdateDisabled = Convert.ToBoolean((int)settingsKey.GetValue(s, this.AutoUpdateDisabled ? 1 : 0));
									break;
								case SETTING_VALUE_SHOWARTICLESASEXTENDED:
									// The stored DWORD is unboxed straight to the enum, so a
									// number with no named member still loads as that numeric
									// value.
									this.ShowArticlesMode = (ArticleListMode)settingsKey.GetValue(s, this.ShowArticlesMode);
									break;
								case SETTING_VALUE_CHECKFORLATESTVERSION:
									this.CheckForLatestVersion = Convert.ToBoolean((int)settingsKey.GetValue(s, this.CheckForLatestVersion ? 1 : 0));
									break;
								case SETTING_VALUE_LICENSEACCEPTED:
									this.LicenseAccepted = Convert.ToBoolean((int)settingsKey.GetValue(s, this.LicenseAccepted ? 1 : 0));
									break;
								case SETTING_VALUE_FIRSTUPDATEDIALOGSHOWED:
									this.FirstUpdateDialogShowed = Convert.ToBoolean((int)settingsKey.GetValue(s, this.FirstUpdateDialogShowed ? 1 : 0));
									break;
								case SETTING_VALUE_AUTOUPDATEHNOFIFY:
									this.AutoUpdateHNofify = (int)settingsKey.GetValue(s, this.AutoUpdateHNofify);
									break;
								case SETTING_VALUE_AUTOUPDATEOFFSET:
									this.AutoUpdateOffset = (int)settingsKey.GetValue(s, this.AutoUpdateOffset);
									break;
								case SETTING_VALUE_AUTOUPDATEOFFSETFROMSERVER:
									this.IsAutoUpdateOffsetFromServer = Convert.ToBoolean((int)settingsKey.GetValue(s, this.IsAutoUpdateOffsetFromServer ? 1 : 0));
									break;
								case SETTING_VALUE_YOMOTWITTERENABLED:
									this.DratarelTwitterEnabled = Convert.ToBoolean((int)settingsKey.GetValue(s, _DratarelTwitterEnabled ? 1 : 0));
									break;
								case SETTING_VALUE_DEBUGLOGGINGENABLED:
									this.DebugLoggingEnabled = Convert.ToBoolean((int)settingsKey.GetValue(s, _DebugLoggingEnabled ? 1 : 0));
									break;
							}
						}

						// Entries are appended to the static lists without clearing them first, so
						// each call adds the stored entries again; empty strings are skipped.
						toBeDeletedKey = settingsKey.OpenSubKey(SETTING_SUBKEY_TOBEDELETED);
						if (toBeDeletedKey != null)
						{
							vals = toBeDeletedKey.GetValueNames();
							foreach (string s in vals)
							{
								string folderPath = (string)toBeDeletedKey.GetValue(s, "");
								if (folderPath != null && folderPath.Length > 0)
									this.ToBeDeletedList.Add(folderPath);
							}
						}

						pluginFeedsKey = settingsKey.OpenSubKey(SETTING_SUBKEY_PLUGINFEEDS);
						if (pluginFeedsKey != null)
						{
							vals = pluginFeedsKey.GetValueNames();
							foreach (string s in vals)
							{
								string feedUrl = (string)pluginFeedsKey.GetValue(s, "");
								if (feedUrl != null && feedUrl.Length > 0)
									this.PluginFeedList.Add(feedUrl);
							}
						}
					}
				}
			}
			catch (Exception exception)
			{
				MC_Logger.logException(exception.ToString(), "Failed to deserialize config");
			}
			finally
			{
				// Keys are closed whether or not loading failed, the subkeys before their parent.
				if (toBeDeletedKey != null)
					toBeDeletedKey.Close();

				if (pluginFeedsKey != null)
					pluginFeedsKey.Close();

				if (settingsKey != null)
					settingsKey.Close();
			}

			// Check for corruption of auto-update offset
			if (_AutoUpdateOffset < 0 || _AutoUpdateOffset > MAX_AUTOUPDATEOFFSET)
			{
				// Replaces a stored offset outside 0 to 3600, or the -1 default when none was
				// stored, and saves the new value at once.
				GenerateNewAutoUpdateOffset();
				Serialize();
			}
		}

		/// <summary>
		/// Neither branch of Serialize writes this property or the other XmlIgnore properties
		/// below: the attribute keeps them out of the XML file and the registry branch never names
		/// them.
		/// </summary>
		[XmlIgnore]
		public string Version
		{
			get { return _version; }
			set { _version = value; }
		}

		[XmlIgnore]
		public string OSVersion
		{
			get { return _osVersion; }
			set { _osVersion = value; }
		}

		[XmlIgnore]
		public string PhoneOperatorName
		{
			get { return _phoneOperatorName; }
			set { _phoneOperatorName = value; }
		}

		[XmlIgnore]
		public string PhoneOEMInfo
		{
			get { return _phoneOEMInfo; }
			set { _phoneOEMInfo = value; }
		}

		[XmlIgnore]
		public string PhonePlatformInfo
		{
			get { return _phonePlatformInfo; }
			set { _phonePlatformInfo = value; }
		}


		[XmlIgnore]
		public bool IsRunning65OrBetter
		{
			get
			{
				// True for any major version above 5, or for major 5 with minor at least 2 and
				// build at least 21234; for example 5.2.21234 and 6.0.0 give true, while 5.2.19202
				// gives false.
				if ((Environment.OSVersion.Version.Major > 5)
					|| ((Environment.OSVersion.Version.Major == 5) 
                    && (Environment.OSVersion.Version.Minor >= 2)
					&& (Environment.OSVersion.Version.Build >= 21234)))
                   return true;
				else
					return false;
			}
		}

		/// <summary>
		/// Read/write properties without XmlIgnore, like this one, are candidates for the XML file;
		/// the registry branch writes only the names listed in Serialize, so some, such as MobIP or
		/// ConfigFilePath, reach the XML file alone.
		/// </summary>
		public string DratarelUserId
		{
			get { return _DratarelUserId; }
			set { _DratarelUserId = value; }
		}

		public string DratarelDeviceId
		{
			get { return _DratarelDeviceId; }
			set { _DratarelDeviceId = value; }
		}

		public string LatestMobileVersion
		{
			get { return _LatestMobileVersion; }
			set { _LatestMobileVersion = value; }
		}

		public string LatestIgnoredVersion
		{
			get { return _LatestIgnoredVersion; }
			set { _LatestIgnoredVersion = value; }
		}

		public string TwitterUserName
		{
			get { return _TwitterUserName; }
			set { _TwitterUserName = value; }
		}

		/// <summary>
		/// User-Agent property getter/setter
		/// </summary>
		[XmlIgnore]
		public string MobUA
		{
			// Recomputed by InitConfig as a hash of identifiers and never saved.
			get { return _mob_ua; }
			set { _mob_ua = value; }
		}

		/// <summary>
		/// IP Address getter/setter property
		/// </summary>
		public string MobIP
		{
			get { return _mob_ip; }
			set { _mob_ip = value; }
		}

		/// <summary>
		/// Base for most path properties; since they concatenate on every read, assigning a new
		/// StoreDir redirects all of them at once.
		/// </summary>
		public string StoreDir
		{
			get { return _storebase; }
			set { _storebase = value; }
		}

		/// <summary>
		/// MoveSyvoFenData clears this after a move attempt, and Serialize removes its registry
		/// value while it is null.
		/// </summary>
		public string NewStoreLocation
		{
			get { return _newStoreLocation; }
			set { _newStoreLocation = value; }
		}

		[XmlIgnore]
		public string InstallBase
		{
			get { return _installbase; }
			set { _installbase = value; }
		}

		/// <summary>
		/// ConfigFileName getter/setter property.
		/// </summary>
		public string ConfigFileName
		{
			get { return _confFileName; }
			set { _confFileName = value; }
		}

		/// <summary>
		/// ConfigFilePath getter/setter property.
		/// </summary>
		public string ConfigFilePath
		{
			get { return _confFilePath; }
			set { _confFilePath = value; }
		}

		/// <summary>
		/// Read only AdsStore Property
		/// </summary>
		public string AdsStoreFile
		{
			// Plain concatenation with no separator added, so StoreDir must end with one for the
			// result to fall inside that folder.
			get { return _storebase + _ads; }
		}

		public string ServerActionsXmlFileName
		{
			get { return _serverActionQueueXmlFile; }
			set { _serverActionQueueXmlFile = value; }
		}

		public string ServerActionQueueXmlFilePath
		{
			get { return (_storebase + _serverActionQueueXmlFile); }
		}

		public string ReadDBFilePath
		{
			// DBDir ends with the slash from its folder name, and the file name is appended after
			// it.
			get { return DBDir + _ReadDBPath; }
		}

		public string StoreDBXmlFile
		{
			get { return DBDir + _StoreDBPath; }
		}

		public string StatisticsFilePath
		{
			get { return DBDir + _StatisticsDBPath; }
		}

		public string ErrorsDBPath
		{
			get { return DBDir + _errorsDBPath; }
		}

		public string HelpPath
		{
			// Built on the install base rather than StoreDir, so help is read from the installed
			// program's folder wherever data is stored.
			get { return HelpDir + _HelpPath; }
		}

		public string PolicyDBXmlFile
		{
			get { return DBDir + _PolicyDBPath; }
		}

		public string SubscriptionsXmlFile
		{
			get { return _storebase + _subscriptionsXmlFile; }
		}

		public string SummarySubscriptionsXmlFile
		{
			get { return _storebase + _SummarySubscriptionsXmlFile; }
		}

		public string TmpSummaryDir
		{
			get { return _tmpSummaryDir; }
		}

		public string BundleDBPath
		{
			get { return _storebase + _bundleDBFile; }
		}

		public string FeedSummariesDBPath
		{
			get { return _storebase + _feedSummaryDBFile; }
		}

		public string LogDir
		{
			get { return _storebase + _logDir; }
		}

		public string PodDir
		{
			get { return _storebase + _PodDir; }
		}

		public string SummaryDir
		{
			get { return _storebase + _SummaryDir; }
		}

		public string DescriptionDir
		{
			// Nested inside the summary folder: store base, then the summary folder name, then the
			// description folder name.
			get { return _storebase + _SummaryDir + _DescriptionDir; }
		}

		public string ImagesDir
		{
			get { return _storebase + _ImagesDir; }
		}

		public string FavIconsDir
		{
			get { return _storebase + _FavIconsDir; }
		}

		public string DBDir
		{
			get { return _storebase + _DBDir; }
		}

		public string HelpDir
		{
			get { return _installbase + _HelpDir; }
		}

		public string DefaultContentDir
		{
			get { return _installbase + _DefaultContentDir; }
		}

		/// <summary>
		/// <param name="value">
		/// EmailAddress string
		/// </param>
		/// </summary>
		public string EmailAddress
		{
			get { return _emailAddress; }
			set { _emailAddress = value; }
		}

		/// <summary>
		/// <param name="value">
		/// PhoneNumber string
		/// </param>
		/// </summary>
		public string PhoneNumber
		{
			get { return _phoneNumber; }
			set { _phoneNumber = value; }
		}

		/// <summary>
		/// <param name="value">
		/// Password string
		/// </param>
		/// </summary>
		[XmlIgnore]
		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}

		/// <summary>
		/// <param name="value">
		/// Manufacture string
		/// </param>
		/// </summary>
		public string Manufacture
		{
			get { return _manufacture; }
			set { _manufacture = value; }
		}

		/// <summary>
		/// <param name="value">
		/// Model string
		/// </param>
		/// </summary>
		public string Model
		{
			get { return _model; }
			set { _model = value; }
		}

		/// <summary>
		/// <param name="value">
		/// Revision string
		/// </param>
		/// </summary>
		public string Revision
		{
			get { return _revision; }
			set { _revision = value; }
		}

		/// <summary>
		/// <param name="value">
		/// SerialNumber string
		/// </param>
		/// </summary>
		public string SerialNumber
		{
			get { return _serialNumber; }
			set { _serialNumber = value; }
		}

		/// <summary>
		/// <param name="value">
		/// SubscriberID string
		/// </param>
		/// </summary>
		public string SubscriberID
		{
			get { return _subscriberID; }
			set { _subscriberID = value; }
		}

		public bool AutoUpdateOnRoamingDisabled
		{
			get { return _AutoUpdateOnRoamingDisabled; }
			set { _AutoUpdateOnRoamingDisabled = value;	}
		}

		public bool AutoUpdateDisabled
		{
			get { return _AutoUpdateDisabled; }
			set { _AutoUpdateDisabled = value; }
		}

		public bool UseExternalBrowser
		{
			get { return _UseExternalBrowser; }
			set { _UseExternalBrowser = value; }
		}

		/// <summary>
		/// Not stored in the registry, so with registry storage it reflects only the constructor's
		/// model-string check.
		/// </summary>
		public bool IsRunningOnBJFamily
		{
			get { return _isRunningOnBJFamily; }
			set { _isRunningOnBJFamily = value; }
		}

		/// <summary>
		/// Starts as Magnifier, may be switched to AllExtended by the constructor's screen check,
		/// and is replaced by the saved value whenever the registry holds one.
		/// </summary>
		public ArticleListMode ShowArticlesMode
		{
			get { return _ShowArticlesMode; }
			set { _ShowArticlesMode = value; }
		}

		public bool CheckForLatestVersion
		{
			get { return _CheckForLatestVersion; }
			set { _CheckForLatestVersion = value; }
		}

		public bool LicenseAccepted
		{
			get { return _LicenseAccepted; }
			set { _LicenseAccepted = value; }
		}

		public bool FirstUpdateDialogShowed
		{
			get { return _FirstUpdateDialogShowed; }
			set { _FirstUpdateDialogShowed = value; }
		}

		public bool DratarelTwitterEnabled
		{
			get { return _DratarelTwitterEnabled; }
			set { _DratarelTwitterEnabled = value; }
		}

		public bool DebugLoggingEnabled
		{
			get { return _DebugLoggingEnabled; }
			set { _DebugLoggingEnabled = value; }
		}

		[XmlIgnore]
		public bool PhoneRoaming
		{
			get
			{
				// Example: a CurrentValue of 0x0201 masked with 0x0200 gives 0x0200, so roaming is
				// reported; 0x0001 gives 0 and is not. The state object is a per-instance field,
				// unlike the static settings.
				if (((int)_PhoneRoamingState.CurrentValue & SN_PHONEROAMING_BITMASK) == SN_PHONEROAMING_BITMASK)
					return true;

				return false;
			}
		}

		public int AutoUpdateHNofify
		{
			get { return _AutoUpdateHNofify; }
			set { _AutoUpdateHNofify = value; }
		}

		public int AutoUpdateOffset
		{
			// Reading the property can change state: an out-of-range field, including the initial
			// -1, is replaced by a new random value and the from-server flag is cleared.
			get
			{
				// This is a check in place for people who had an old uninitialized
				// integer of their offset.  This generates a new one for them
				// if it is out of bounds.
				if (_AutoUpdateOffset < 0 || _AutoUpdateOffset > MAX_AUTOUPDATEOFFSET)
					GenerateNewAutoUpdateOffset();

				return _AutoUpdateOffset;
			}
			// The setter does no range check; an out-of-range value is corrected on the next read
			// through the getter or by Deserialize.
			set { _AutoUpdateOffset = value; }
		}

		public bool IsAutoUpdateOffsetFromServer
		{
			get { return _IsAutoUpdateOffsetFromServer; }
			set { _IsAutoUpdateOffsetFromServer = value; }
		}

		[XmlIgnore]
		public WMPlatform PlatformType
		{
			// Backed by a static field, so setting it on any instance changes what every instance
			// reports.
			get { return _PlatformType; }
			set { _PlatformType = value; }
		}

		public List<String> PluginFeedList
		{
			// Both lists are static and shared; Serialize stores each entry's ToString and
			// Deserialize appends the non-empty strings it reads.
			get { return _pluginFeedList; }
			set { _pluginFeedList = value; }
		}

		public List<String> ToBeDeletedList
		{
			get { return _toBeDeletedList; }
			set { _toBeDeletedList = value; }
		}

		[XmlIgnore]
		public ArticleCollection PushDownloadQueue
		{
			// Read-only and never saved; every caller gets the same static collection, so changes
			// made through it are shared.
			get { return _pushDownloadQueue; }
		}

		/// <summary>
		/// Check to see if the phone is connected to power.
		/// </summary>
		public bool IsPowerConnected()
		{
			// Trace: a successful call reporting Online returns true, Offline returns false, and
			// Unknown (0xFF) or a failed call, where the native function returns 0, both fall
			// through to false.
			PowerStatus powerStatus;

			powerStatus = new PowerStatus();

			// The size argument tells the native function how many bytes of the structure it may
			// fill, and true asks for fresh readings instead of cached ones.
			if (GetSystemPowerStatus(ref powerStatus,
				Marshal.SizeOf(powerStatus),
				true).Equals(0) == false)
			{
				if (powerStatus.ACLineStatus.Equals(ACLineStatus.Online) == true)
				{
					return true;
				}
				else if (powerStatus.ACLineStatus.Equals(ACLineStatus.Offline) == true)
				{
					return false;
				}
			}

			return false;
		}

		/// <summary>
		/// Check to see if the phone is in cradle.
		/// </summary>
		public bool IsCradled()
		{
			try
			{
				// Any exception from the state query is swallowed and reported as not cradled.
				if (SystemState.CradlePresent == true)
					return true;
			}
			catch
			{
			}

			return false;
		}

		[XmlIgnore]
		public string LauncherPath
		{
			get { return _DratarelLauncherPath; }
		}

		/// <summary>
		/// Help function to check to see if we are running the newest version
		/// </summary>
		/// <returns>
		///   True if we are running the latest version.
		///   False if the latest version is newer.
		/// </returns>
		public bool IsRunningLatestVersion()
		{
			// Only a negative CompareVersions result returns false; zero or positive, for an equal
			// or older LatestMobileVersion per the summary above, returns true.
			if (DataTools.CompareVersions(Version, LatestMobileVersion) < 0)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Help function to check to see if the latest version is ignored
		/// </summary>
		/// <returns>
		///   True if the latest version is ignored
		///   False if the latest version hasn't been ignored.
		/// </returns>
		public bool IsLatestVersionIgnored()
		{
			// A null or empty ignored version counts as not ignored. Otherwise the ignore holds
			// only while it is not older than the latest version, so ignoring 2.1.0 stops applying
			// once LatestMobileVersion becomes 2.2.0.
			if ((LatestIgnoredVersion == null || LatestIgnoredVersion.Length == 0) ||
				DataTools.CompareVersions(LatestIgnoredVersion, LatestMobileVersion) < 0)
			{
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Reads device facts over TAPI in dependent steps: initialize, negotiate a version for
		/// device 0, open it, then query general info, address caps and current operator.
		/// Variable-size queries are repeated with a larger buffer when TAPI reports a bigger
		/// needed size. A failure before the queries logs and returns early, and the finally block
		/// closes the line and shuts TAPI down for whatever handles were obtained.
		/// </summary>
		private unsafe void get_device_info(ref string manufacture, ref string model,
			ref string revision, ref string serialNumber,
			ref string subscriberID, ref string phoneNumber)
		{
			// The line is opened with monitor privilege only, so no call ownership is requested.
			const int LINECALLPRIVILEGE_MONITOR = 0x00000002;
			const int LINEMEDIAMODE_INTERACTIVEVOICE = 0x00000004;

			IntPtr lineApp = IntPtr.Zero;
			IntPtr lineHdl = IntPtr.Zero;

			try
			{
				int numLines;
				// TAPI versions pack major in the high word and minor in the low word: 0x00020000
				// is 2.0 and 0x00010004 below is 1.4.
				int apiVersion = 0x00020000;
				LINEINITIALIZEEXPARAMS lineInitExParams = new LINEINITIALIZEEXPARAMS();
				lineInitExParams.dwTotalSize = (uint)Marshal.SizeOf(lineInitExParams);
				lineInitExParams.dwNeededSize = lineInitExParams.dwTotalSize;
				lineInitExParams.dwOptions = NativeTapi.LINEINITIALIZEEXOPTION_USEEVENT;
				lineInitExParams.hEvent = IntPtr.Zero;
				lineInitExParams.hCompletionPort = IntPtr.Zero;

				int lineResult = NativeTapi.lineInitializeEx(out lineApp, IntPtr.Zero, IntPtr.Zero,
					null, out numLines, ref apiVersion, ref lineInitExParams);

				// A nonzero TAPI result is an error code; it is logged and the method returns with
				// every ref untouched.
				if (lineResult != 0)
				{
					MC_Logger.logit(String.Format("lineInitializeEx failed!\n\nError Code: {0}", lineResult.ToString()));
					return;
				}

				int negotiatedVersion;
				int lowVersion = 0x00010004;
				int highVersion = 0x00020000;
				LINEEXTENSIONID extID;
				lineResult = NativeTapi.lineNegotiateAPIVersion(lineApp, 0,
					lowVersion, highVersion,
					out negotiatedVersion, out extID);

				if (lineResult != 0)
				{
					MC_Logger.logit(String.Format("lineNegotiateAPIVersion failed!\n\nError Code: {0}", lineResult.ToString()));
					return;
				}

				lineResult = NativeTapi.lineOpen(lineApp, 0, out lineHdl, negotiatedVersion,
					0, IntPtr.Zero, LINECALLPRIVILEGE_MONITOR,
					LINEMEDIAMODE_INTERACTIVEVOICE, IntPtr.Zero);

				if (lineResult != 0)
				{
					MC_Logger.logit(String.Format("lineNegotiateAPIVersion failed!\n\nError Code: {0}", lineResult.ToString()));
					return;
				}

				// The first four bytes of a TAPI variable-size structure hold its total size, so
				// the buffer's own length is written there before the call.
				int varSize = (Marshal.SizeOf(typeof(LINEGENERALINFO)));
				byte[] varBuffer = new byte[varSize];
				byte[] _varSize = System.BitConverter.GetBytes(varSize);
				for (int i = 0; i < _varSize.Length; i++)
				{
					varBuffer[i] = _varSize[i];
				}

				lineResult = NativeTapi.lineGetGeneralInfo(lineHdl, varBuffer);

				// make query again with the right size specified
				int _needed = System.BitConverter.ToInt32(varBuffer, 4);
				// After the first call, bytes 4 to 7 hold the size TAPI needs; zero means nothing
				// was reported, and this is logged with the certificate hint.
				if (_needed == 0)
				{
					MC_Logger.logit("Failed to get device hardware info. Make sure app is signed with priviledged certificate");
					return;
				}

				// A buffer of exactly the needed size is allocated, and its total size is written
				// at the start again before the second call.
				varBuffer = new byte[_needed];
				_varSize = System.BitConverter.GetBytes(_needed);
				for (int i = 0; i < _varSize.Length; i++)
				{
					varBuffer[i] = _varSize[i];
				}

				lineResult = NativeTapi.lineGetGeneralInfo(lineHdl, varBuffer);

				if (lineResult != 0)
				{
					MC_Logger.logit(Marshal.GetLastWin32Error().ToString());
					return;
				}

				// read all fields

				// manufacture
				int _sizeMan = System.BitConverter.ToInt32(varBuffer, 12);
				// After the 12-byte header of total, needed and used sizes, each field is a byte
				// size and offset pair: manufacturer at 12/16, model at 20/24, revision at 28/32,
				// serial at 36/40 and subscriber at 44/48. Strings are UTF-16, decoded from the
				// given offset for the given byte count.
				int _offsetMan = System.BitConverter.ToInt32(varBuffer, 16);
				if (_sizeMan > 0)
				{
					manufacture = System.Text.Encoding.Unicode.GetString(varBuffer, _offsetMan, _sizeMan);
					// The byte count can include a terminating null, so the string is cut at its
					// first null character; "ABC\0" becomes "ABC".
					if (manufacture != null && manufacture.IndexOf('\0') >= 0)
					{
						manufacture = manufacture.Substring(0, manufacture.IndexOf('\0'));
					}
				}
				// model
				_sizeMan = System.BitConverter.ToInt32(varBuffer, 20);
				_offsetMan = System.BitConverter.ToInt32(varBuffer, 24);
				if (_sizeMan > 0)
				{
					model = System.Text.Encoding.Unicode.GetString(varBuffer, _offsetMan, _sizeMan);
					if (model != null && model.IndexOf('\0') >= 0)
					{
						model = model.Substring(0, model.IndexOf('\0'));
					}
				}
				// revision
				_sizeMan = System.BitConverter.ToInt32(varBuffer, 28);
				_offsetMan = System.BitConverter.ToInt32(varBuffer, 32);
				if (_sizeMan > 0)
				{
					revision = System.Text.Encoding.Unicode.GetString(varBuffer, _offsetMan, _sizeMan);
					if (revision != null && revision.IndexOf('\0') >= 0)
					{
						revision = revision.Substring(0, revision.IndexOf('\0'));
					}
				}
				// serial number
				_sizeMan = System.BitConverter.ToInt32(varBuffer, 36);
				_offsetMan = System.BitConverter.ToInt32(varBuffer, 40);
				if (_sizeMan > 0)
				{
					serialNumber = System.Text.Encoding.Unicode.GetString(varBuffer, _offsetMan, _sizeMan);
					if (serialNumber != null && serialNumber.IndexOf('\0') >= 0)
					{
						serialNumber = serialNumber.Substring(0, serialNumber.IndexOf('\0'));
					}
				}
				// need to strip non-numeric values out of serial number because if we send the serial to
				// the API, it'll cause a SOAP error
				bool badSerial = false;
				// Any non-digit character marks the value for hex conversion; a serial of only
				// digits, or an empty one, is kept as it is.
				for (int i = 0; serialNumber != null && i < serialNumber.Length; i++)
				{
					if (!char.IsDigit(serialNumber[i]))
					{
						badSerial = true;
					}
				}
				if (badSerial)
				{
					serialNumber = DataTools.ConvertToHex(serialNumber);
				}

				_sizeMan = System.BitConverter.ToInt32(varBuffer, 44);
				_offsetMan = System.BitConverter.ToInt32(varBuffer, 48);
				if (_sizeMan > 0)
				{
					// Cut at its first null like the other fields, then put through the same digit
					// check as the serial.
					string subscriberText = System.Text.Encoding.Unicode.GetString(varBuffer, _offsetMan, _sizeMan);
					subscriberID = subscriberText;
					if (subscriberText != null && subscriberText.IndexOf('\0') >= 0)
					{
						subscriberID = subscriberText.Substring(0, subscriberText.IndexOf('\0'));
					}
				}

				// need to strip non-numeric values out of subscriber ID because if we send it to
				// the API, it'll cause a SOAP error
				badSerial = false;
				for (int i = 0; subscriberID != null && i < subscriberID.Length; i++)
				{
					if (!char.IsDigit(subscriberID[i]))
					{
						badSerial = true;
					}
				}
				if (badSerial)
				{
					subscriberID = DataTools.ConvertToHex(subscriberID);
				}

				// Get Phone Number
				varSize = 512;
				// The address caps query starts with a fixed 512-byte buffer and grows only if
				// TAPI reports a larger needed size.
				LINEADDRESSCAPS addrCaps = new LINEADDRESSCAPS();
				varBuffer = new byte[512];
				addrCaps.dwTotalSize = varSize;
				// The struct holds dwTotalSize, so copying its bytes into the start of the buffer
				// sets the size TAPI reads; after the call the header is copied back to read
				// dwNeededSize and the address fields.
				Marshal.Copy((IntPtr)(&addrCaps), varBuffer, 0, sizeof(LINEADDRESSCAPS));
				lineResult = NativeTapi.lineGetAddressCaps(lineApp, 0, 0, negotiatedVersion, 0, varBuffer);
				Marshal.Copy(varBuffer, 0, (IntPtr)(&addrCaps), sizeof(LINEADDRESSCAPS));

				// Example: if TAPI reports 700 needed bytes against 512, the buffer is reallocated
				// at 700 and the query repeated.
				if (varSize < addrCaps.dwNeededSize)
				{
					// buffer not enough, reallocate buffer
					varSize = addrCaps.dwNeededSize;
					varBuffer = new byte[varSize];
					addrCaps.dwTotalSize = varSize;
					Marshal.Copy((IntPtr)(&addrCaps), varBuffer, 0, sizeof(LINEADDRESSCAPS));

					lineResult = NativeTapi.lineGetAddressCaps(lineApp, 0, 0, negotiatedVersion, 0, varBuffer);

					// now copy back the result
					Marshal.Copy(varBuffer, 0, (IntPtr)(&addrCaps), sizeof(LINEADDRESSCAPS));
				}

				// The number is decoded only when the final query succeeded; otherwise the phone
				// number ref keeps its value, which is "" when called from InitConfig, and
				// InitConfig then falls back to the SMS helper.
				if (lineResult == 0)
				{
					_sizeMan = addrCaps.dwAddressSize;
					_offsetMan = addrCaps.dwAddressOffset;
					if (_sizeMan > 0)
					{
						phoneNumber = System.Text.Encoding.Unicode.GetString(varBuffer, _offsetMan, _sizeMan);
						if (phoneNumber != null && phoneNumber.IndexOf('\0') >= 0)
						{
							phoneNumber = phoneNumber.Substring(0, phoneNumber.IndexOf('\0'));
						}

						// remove leading plus (+) sign
						if (phoneNumber != null && phoneNumber.Length > 0 && phoneNumber[0] == '+')
						{
							// TrimStart removes every leading plus, so "+4412" becomes "4412".
							phoneNumber = phoneNumber.TrimStart(new char[] { '+' });
						}
					}
				}

				// Get phone operator name
				const int OPERATOR_SIZE = 140;
				varBuffer = new byte[OPERATOR_SIZE];
				// The first four bytes are set to -1 before the call and read back afterwards as
				// Index.
				BitConverter.GetBytes(-1).CopyTo(varBuffer, 0);
				lineResult = NativeTapi.lineGetCurrentOperator(lineHdl, varBuffer);

				if (lineResult == 0)
				{
					int intTmp = 0;
					NativeTapi.Operator opTmp = new NativeTapi.Operator();

					// Index, ValidFields and Status are the first three 32-bit fields; ValidFields
					// marks which name fields TAPI filled in.
					opTmp.Index = BitConverter.ToInt32(varBuffer, 0);
					opTmp.ValidFields = BitConverter.ToInt32(varBuffer, 4);
					opTmp.Status = BitConverter.ToInt32(varBuffer, 8);

					// The long name is preferred: 64 bytes at offset 12, which is 32 UTF-16
					// characters; the short name is read only when the long one is not marked
					// valid.
					if ((opTmp.ValidFields & NativeTapi.LINEOPERATORINFOFIELD_LONGNAME) == NativeTapi.LINEOPERATORINFOFIELD_LONGNAME)
					{
						opTmp.LongName = Encoding.Unicode.GetString(varBuffer, 12, 64);

						// Look for nulls in string
						intTmp = opTmp.LongName.IndexOf('\0');
						if (intTmp > -1)
							opTmp.LongName = opTmp.LongName.Substring(0, intTmp);

						_phoneOperatorName = opTmp.LongName;
					}
					else if ((opTmp.ValidFields & NativeTapi.LINEOPERATORINFOFIELD_SHORTNAME) == NativeTapi.LINEOPERATORINFOFIELD_SHORTNAME)
					{
						// The short name starts at 76, right after the 64-byte long name field,
						// and spans 32 bytes, or 16 characters.
						opTmp.ShortName = Encoding.Unicode.GetString(varBuffer, 76, 32);
						intTmp = opTmp.ShortName.IndexOf('\0');
						if (intTmp > -1)
							opTmp.ShortName = opTmp.ShortName.Substring(0, intTmp);

						_phoneOperatorName = opTmp.ShortName;
					}
				}
			}
			catch (Exception exception)
			{
				MC_Logger.logException(exception.ToString(), "Error getting phone information");
			}
			finally
			{
				// Handles are released in reverse order of acquisition, and only those actually
				// obtained.
				if (lineHdl != IntPtr.Zero)
					NativeTapi.lineClose(lineHdl);

				if (lineApp != IntPtr.Zero)
					NativeTapi.lineShutdown(lineApp);
			}
		}

		public void GenerateNewAutoUpdateOffset()
		{
			_IsAutoUpdateOffsetFromServer = false;
			// Next(3600) returns 0 to 3599, so the result passes both range checks; the seed comes
			// from TickCount, so the value depends on uptime at the moment of the call.
			this.AutoUpdateOffset = new Random(Environment.TickCount).Next(MAX_AUTOUPDATEOFFSET);
		}

		/// <summary>
		/// Copies stored data to the folder the storage manager derives from newStorageDestination
		/// and points StoreDir at it. NewStoreLocation is cleared and the settings saved whether
		/// the move succeeds or not.
		/// </summary>
		internal void MoveSyvoFenData(string newStorageDestination)
		{
			try
			{
				string dataDir = MC_StorageManager.GetStorageFolderPath(newStorageDestination);
				// Nothing is copied when the target equals the current StoreDir (compared ignoring
				// case) or already holds three or more files; StoreDir is still pointed at the
				// target in both cases.
				if (string.Compare(dataDir, this.StoreDir, true) != 0)
				{
					//
					// If we don't have other SyvoFen storage locations - move all SyvoFen storage to the new partition
					//
					// Otherwise, if we do have storage locations ON the new partition.. one can assume they have
					// SyvoFen installed already.. DON'T MESS WITH IT!
					//
					if (!Directory.Exists(dataDir) || Directory.GetFiles(dataDir).Length < 3)
					{
						long DratarelMemoryUsageLowerBound = 0;
						long DratarelMemoryUsageUpperBound = 0;
						long MaxMemoryUsage = 0;
						MC_StorageManager.GetDratarelMemoryUsage(ref DratarelMemoryUsageLowerBound,
							ref DratarelMemoryUsageUpperBound,
							ref MaxMemoryUsage);

						long TotalStorageCardSpace = 0;
						long FreeStorageCardSpace = 0;
						MC_StorageManager.GetStorageCardSize(dataDir, ref TotalStorageCardSpace, ref FreeStorageCardSpace);

						// The card's total size is compared with the lower usage bound plus 5 MB
						// (5 * 1024 * 1024 = 5,242,880 bytes); for example, a 1,000,000,000-byte
						// card against a 100,000,000-byte bound takes the full-copy branch.
						if (TotalStorageCardSpace > DratarelMemoryUsageLowerBound + (5 * 1024 * 1024))
						{
							//
							// If new storage location has enough room (DratarelMemoryUsage + 5mb) - delete all SyvoFen
							// crap on current card and move it to new card
							//
							// This may take a few minutes on a slow storage card
							// 
							MC_StorageManager.CopyDirectory(this.StoreDir, dataDir, true);
							// The current folder's contents are deleted only after the full copy
							// returns, so a copy that throws leaves the original in place and
							// skips the StoreDir change.
							MC_StorageManager.DeleteDirectoryContents(this.StoreDir);
						}
						else
						{
							//
							// If new storage location does NOT have enough space, copy files over except synced/podded files
							// to conserve space
							//
							// Note: This is copying/moving MASSIVE numbers of files and may take a few minutes
							// on a slow storage card.
							//
							MC_StorageManager.CopyDirectory(this.StoreDir, dataDir, false);
							// The summary folder is copied on its own into the matching folder
							// under the target, as a separate step from the top-level copy.
							MC_StorageManager.CopyDirectory(this.SummaryDir, dataDir + _SummaryDir, false);
						}
					}
				}

				// Reached only without an exception; any failure is swallowed silently and
				// StoreDir keeps its old value.
				this.StoreDir = dataDir;
			}
			catch (Exception)
			{
			}
			finally
			{
				// Runs even after a failure, so NewStoreLocation is cleared, its registry value
				// removed, and the current StoreDir saved.
				this.NewStoreLocation = null;
				this.Serialize();
			}
		}

		// Fields
		static private string _version = null;
		/// <summary>
		/// Constructing another instance reassigns every static field the constructor sets and
		/// leaves the rest as they were; only the two SystemState fields at the end belong to each
		/// instance.
		/// </summary>
		static private string _phoneOperatorName = null;
		static private string _phoneOEMInfo = null;
		static private string _phonePlatformInfo = null;
		static private string _osVersion = null;
		static private string _DratarelUserId = null;
		static private string _DratarelDeviceId = null;
		static private string _LatestMobileVersion = null;
		static private string _LatestIgnoredVersion = null;
		static private string _TwitterUserName = null;
		static private string _mob_ua = null;
		static private string _mob_ip = null;
		static private string _storebase = null;
		static private string _installbase = null;
		static private string _newStoreLocation = null;
		static private string _ImagesDir = null;
		static private string _FavIconsDir = null;
		static private string _serverActionQueueXmlFile = null;
		static private string _subscriptionsXmlFile = null;
		static private string _SummarySubscriptionsXmlFile = null;
		static private string _ads = null;
		static private string _bundleDBFile = null;
		static private string _feedSummaryDBFile = null;
		static private string _password = null;
		static private string _emailAddress = null;
		static private string _phoneNumber = null;
		static private string _manufacture = null;
		static private string _model = null;
		static private string _revision = null;
		static private string _serialNumber = null;
		static private string _subscriberID = null;
		static private string _confFileName = null;
		static private string _confFilePath = null;
		static private string _logDir = null;
		static private string _PodDir = null;
		static private string _SummaryDir = null;
		static private string _DescriptionDir = null;
		static private string _tmpSummaryDir = null;
		static private string _DBDir = null;
		static private string _HelpDir = null;
		static private string _DefaultContentDir = null;
		static private string _ReadDBPath = null;
		static private string _PolicyDBPath = null;
		static private string _StoreDBPath = null;
		static private string _StatisticsDBPath = null;
		static private string _HelpPath = null;
		static private string _errorsDBPath = null;
		static private string _DratarelLauncherPath = null;

		/// <summary>
		/// Defaults used until Deserialize finds a saved value: auto-update while roaming starts
		/// disabled and the version check starts enabled.
		/// </summary>
		static private bool _AutoUpdateOnRoamingDisabled = true;
		static private bool _AutoUpdateDisabled = false;
		static private bool _UseExternalBrowser = false;
		static private ArticleListMode _ShowArticlesMode = ArticleListMode.Magnifier;
		static private bool _CheckForLatestVersion = true;
		static private bool _LicenseAccepted = false;
		static private bool _FirstUpdateDialogShowed = false;
		static private bool _isRunningOnBJFamily = false;
		static private int _AutoUpdateHNofify = 0;
		/// <summary>
		/// -1 lies outside the valid 0 to 3600 range, so the first read of AutoUpdateOffset or the
		/// check in Deserialize generates a random offset.
		/// </summary>
		static private int _AutoUpdateOffset = -1;
		static private bool _IsAutoUpdateOffsetFromServer = false;
		static private bool _DratarelTwitterEnabled = false;
		static private bool _DebugLoggingEnabled = false;
		static private List<String> _pluginFeedList = new List<String>();
		static private List<String> _toBeDeletedList = new List<String>();
		static private ArticleCollection _pushDownloadQueue = new ArticleCollection();

		//Phone Roaming via state notification.
		private SystemState _PhoneRoamingState = new SystemState(SystemProperty.PhoneRoaming);
		private SystemState _PhoneOperatorNameState = new SystemState(SystemProperty.PhoneOperatorName);
    }
}
