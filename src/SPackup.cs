/*
 * A backup agent: it loads local settings, pulls its real settings from a master server, and then
 * serves requests from a local listener. Those requests trigger backups, restores, file listings
 * and entity browsing. Each entity is handed to the first Backupresource whose BelongsTo accepts
 * its full name. That resource prepares the entity and fills in a "FinalPath" folder, which
 * Duplicati's Interface backs up or restores in one run; the resource then cleans the entity up.
 * Problems are folded into a string dictionary report that is posted back with savereport. All
 * state lives in static fields, so Main must load MySettings before UpdateRequested, whose server
 * exchanges read MySettings.MasterServer, PrivateKey and MySettings.ServerKey.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Duplicati;
using Duplicati.Library.Main;
using Rlc.Cron;
using Newtonsoft.Json;

public class SPackup {
	/// <summary>
	/// Local listener, created by StartServer and recreated by UpdateRequested when the configured
	/// port changes.
	/// </summary>
	private static Server MyServer;
	/// <summary>
	/// Replaced as a whole by UpdateRequested whenever server settings parse, and read by every
	/// backup, restore and server call.
	/// </summary>
	private static Settings MySettings;
	/// <summary>
	/// The running backup schedule; StartSchedules stops it before replacing it, so only one
	/// schedule calls Backup.
	/// </summary>
	private static CronObject MyCronObject;
	/// <summary>
	/// Order matters: GetBackupResource returns the first entry whose BelongsTo accepts a name.
	/// </summary>
	private static List<Backupresource> Backupresources = new List<Backupresource>();
	/// <summary>
	/// RSA key XML including the private parameters, read from certificate.xml. AskServer decrypts
	/// replies with it and SendServer signs requests with it.
	/// </summary>
	private static string PrivateKey;
	/// <summary>
	/// Stays 0 until server settings have parsed once, then becomes 1. While it is 0,
	/// UpdateRequested keeps retrying instead of going on with an empty reply.
	/// </summary>
	private static int settingsLoaded = 0;

#region MainMethods
	/// <summary>
	/// Registers the resource handlers, loads settings, starts the listener and then parks the main
	/// thread. From then on, work runs on listener callbacks, cron triggers and the threads they
	/// start.
	/// </summary>
	public static void Main(){
		foreach(MethodInfo m in typeof(ManifestEntry).GetMethods()){
			Console.WriteLine("{0}", m.ToString());
		}

		Log.logLevel = LogLevel.Debug;


		Log.Do(LogLevel.Info, "Running on " + Environment.OSVersion.Platform);
		Backupresources.Add(new Filesystem());
		Backupresources.Add(new Virtualbox());
		Backupresources.Add(new MySQL());
		// Lets resources look up credentials by type from the current settings without holding a
		// reference to this class.
		Backupresource.GetCredentials = new Backupresource.GetCredentials_d(GetCredentials);

		// Must come before UpdateRequested, because AskServer builds its URL from
		// MySettings.MasterServer and verifies replies with MySettings.ServerKey.
		MySettings = Settings.Load();
		// MyServer is still null here, so UpdateRequested skips its restart branch and the
		// listener is started only below, with the settings it produced.
		UpdateRequested();

		StartServer();
		// Needed here because UpdateRequested sets the key only when MyServer already exists.
		MyServer.SetPublicKey(MySettings.ServerKey);

		while(true){
			Thread.Sleep(1000);
		}
	}

	/// <summary>
	/// The backup, restore and list-files handlers start their own threads and return at once.
	/// Update and the three data handlers run inline and return their result directly.
	/// </summary>
	private static void StartServer(){
		MyServer = new Server(MySettings.LocalPort);
		MyServer.SetUpdateRequestedDelegate(new Server.Request_d(UpdateRequested));
		MyServer.SetBackupRequestedDelegate(new Server.Request_d(BackupRequested));
		MyServer.SetRestoreRequestedDelegate(new Server.Request2Arg_d(RestoreRequested));
		MyServer.SetLoadBackupDelegate(new Server.RequestArg_d(ListFilesRequested));
		MyServer.SetBackupSetsDelegate(new Server.RequestData_d(GetBackupSetsRequested));
		MyServer.SetBackupEntitiesDelegate(new Server.RequestData_d(GetBackupEntities));
		MyServer.SetEntityDelegate(new Server.RequestDataArg_d(GetEntity));
	}

	/// <summary>
	/// Loops until the settings returned by the master server parse. A JsonReaderException is
	/// treated as an unregistered agent and starts console registration, after which the loop asks
	/// again. On success the settings are saved, the listener is restarted if its port changed, and
	/// the schedules are rebuilt.
	/// </summary>
	public static void UpdateRequested(){
		Log.Do(LogLevel.Info, "Updating");

		// AskServer decrypts replies with this key. Without certificate.xml, PrivateKey stays null
		// and FromXmlString throws, so no reply can be decrypted.
		if(File.Exists("certificate.xml")){
			PrivateKey = File.ReadAllText("certificate.xml");
		}

		Settings loadServerSettings = null;
		bool success = false;
		// The loop exits only after Settings.Load succeeds. Any exception other than
		// JsonReaderException leaves the method.
		while(!success){
			string settingsString = AskServer("getsettings");
			if(String.IsNullOrEmpty(settingsString)){
				Log.Do(LogLevel.Warning, "Warning: could not load settings from server");
				// On the first run there are no earlier settings to fall back on, so it blocks
				// here and retries every ten seconds.
				if(settingsLoaded == 0){
					while(String.IsNullOrEmpty(settingsString)){
						Log.Do(LogLevel.Error, "Error: Can not continue without server settings. Retrying");
						Thread.Sleep(10000);
						settingsString = AskServer("getsettings");
					}
					Log.Do(LogLevel.Info, "Finally retrieved settings");
				}
			}
			try {
				loadServerSettings = Settings.Load(settingsString);
				Log.Do(LogLevel.Debug, "Settings successfully loaded");
				success = true;
			} catch(JsonReaderException e){
				NameValueCollection values = new NameValueCollection();
				Log.Do(LogLevel.Error, "Error parsing settings: " + settingsString + " (" + e.Message + ")");
				Log.Do(LogLevel.Info, "Trying to register server");
				Console.WriteLine("Please enter the name of the computer:");
				Console.Write("> [" + Environment.MachineName + "] ");
				string name = Console.ReadLine();
				// An empty answer keeps the machine name shown in brackets.
				if(String.IsNullOrEmpty(name))
					values["Name"] = Environment.MachineName;
				else values["Name"] = name;
				Console.WriteLine("Please enter a comment for the computer:");
				Console.Write("> ");
				values["Comment"] = Console.ReadLine();
				Console.Write("SPackup User > ");
				values["User"] = Console.ReadLine();
				Console.Write("SPackup Password > ");
				values["Password"] = SPackup.ReadPassword();

				// An existing key can be reused; otherwise a new 2048-bit pair is generated below.
				RSACryptoServiceProvider RSA = null;
				if(File.Exists("certificate.xml")){
					Console.WriteLine("Seems this server has a certificate. Do you wish to use this? [y/n]");
					Console.Write("> [y] ");
					string answer = Console.ReadLine();
					// An empty answer counts as yes, matching the bracketed default.
					if(String.IsNullOrEmpty(answer) || answer == "y"){
						RSA = new RSACryptoServiceProvider();
						RSA.FromXmlString(PrivateKey);
					}
				}
				if(RSA == null){
					Log.Do(LogLevel.Debug, "Creating certificate");
					RSA = new RSACryptoServiceProvider(2048);
				}
				// The key is written with its private parameters, and only the public half is
				// sent. PrivateKey must be set before SendServer, which signs the registration
				// with it.
				PrivateKey = RSA.ToXmlString(true);
				File.WriteAllText("certificate.xml", PrivateKey);
				values["PublicKey"] = RSA.ToXmlString(false);

				Log.Do(LogLevel.Info, "Registering server");
				// The reply is kept as the server's public key; AskServer later checks signatures
				// against it, and it is also handed to MyServer.
				settingsString = SendServer("registerserver", values);
				if(!String.IsNullOrEmpty(settingsString)){
					Log.Do(LogLevel.Debug, "Saving server certificate " + settingsString);
					if(MySettings == null)
						MySettings = new Settings();
					MySettings.ServerKey = settingsString;
				}

				Log.Do(LogLevel.Info, "Server registered");
				// After the pause, the while loop requests getsettings again.
				Thread.Sleep(2000);
			}
		}

		// Server settings replace the local ones and are written out with Settings.Save;
		// settingsLoaded then stops the blocking retry on later calls.
		if(loadServerSettings != null){
			MySettings = loadServerSettings;
			settingsLoaded = 1;
			Settings.Save(MySettings);
			Log.Do(LogLevel.Debug, "Settings saved");
		} else Log.Do(LogLevel.Warning, "No settings available. Using current.");

		if(MyServer != null){
			// Only a changed port needs a new Server, which also rebinds every handler. The public
			// key is refreshed either way.
			if(MyServer.GetPort() != MySettings.LocalPort){
				MyServer.Stop();
				StartServer();
				Log.Do(LogLevel.Debug, "(Re)starting server");
			}
			MyServer.SetPublicKey(MySettings.ServerKey);
		}

		// Rebuilt on every update, so a changed BackupCron takes effect without a restart.
		StartSchedules();
	}

	/// <summary>
	/// Backup ignores its CronObject argument, so null here makes a manual run behave exactly like
	/// a scheduled one.
	/// </summary>
	public static void BackupRequested(){
		Thread thread = new Thread(() => Backup(null));
		thread.Start();
	}

	/// <summary>
	/// date is Unix seconds as text, and folders is a JSON list of source/target entity pairs; both
	/// are parsed on the worker thread.
	/// </summary>
	public static void RestoreRequested(string date, string folders){
		Thread thread = new Thread(() => Restore(date, folders));
		thread.Start();
	}

	public static void ListFilesRequested(string date){
		Thread thread = new Thread(() => ListFiles(date));
		thread.Start();
	}

	/// <summary>
	/// Returns JSON of the backup sets on success, but a plain error sentence on failure, so the
	/// caller can't rely on getting JSON.
	/// </summary>
	public static string GetBackupSetsRequested(){
		Log.Do(LogLevel.Info, "Getting backup sets");
		Dictionary<string, string> options = MySettings.GetStandardOptions();
		Log.Do(LogLevel.Debug, "Options used to get backup sets:");
		Log.Do(LogLevel.Debug, options);

		try {
			string backendURI      = MySettings.GetBackupTarget();
			List<MyBackup> backups = GetBackupSets(backendURI, options);
	
			return JsonConvert.SerializeObject(backups);
		} catch(Exception e){
			Log.Do(LogLevel.Error, "Can not list backup sets: " + e.Message);
			return "Can not list backup sets: " + e.Message;
		}
	}
#endregion MainMethods

#region BackupMethods
	/// <summary>
	/// Runs in three phases. First, each configured entity is prepared by its resource, which
	/// provides "FinalPath". Next, all collected paths go to Duplicati in a single backup. Then
	/// cleanup is tried for every entity, including ones that failed to prepare. A BackupException
	/// is added to the report instead of stopping the run.
	/// </summary>
	public static void Backup(CronObject cronObject){
		Log.Do(LogLevel.Info, "Starting Backup");
		Dictionary<string, string> report = new Dictionary<string, string>();
		List<string> folders = new List<string>();
		foreach(Entity backupEntity in MySettings.BackupEntities){
			try {
				Log.Do(LogLevel.Debug, "Preparing backup entity: " + backupEntity.FullName);
				PrepareBackupEntity(backupEntity);
				Log.Do(LogLevel.Debug, "Adding final path to list of backups: " + backupEntity["FinalPath"]);
				folders.Add(backupEntity["FinalPath"]);
			} catch(BackupException e){
				if(report.ContainsKey("Error"))
					report["Error"] += " Error preparing backup " + backupEntity.FullName + ": " + e.Message;
				else report["Error"] = "Error preparing backup " + backupEntity.FullName + ": " + e.Message;
			}
		}

		Dictionary<string, string> options = MySettings.GetStandardOptions();
		// Asks Duplicati for a full backup when the set of source folders changes, for example
		// after an entity is added or fails preparation.
		options["full-if-sourcefolder-changed"] = "true";
		Log.Do(LogLevel.Debug, "Options used for backup:");
		Log.Do(LogLevel.Debug, options);

		report["BackupTarget"] = MySettings.BackupTarget;
		string backendURI      = MySettings.GetBackupTarget();
		if(backendURI != MySettings.BackupTarget)
			report["BackupFolder"] = MySettings.ServerName;
		Dictionary<string, string> backupResults = Backup(backendURI, folders, options);
		// Keys already in the report, such as "Error", are joined with a space rather than
		// overwritten.
		foreach(KeyValuePair<string, string> kv in backupResults){
			if(report.ContainsKey(kv.Key))
				report[kv.Key] += " " + kv.Value;
			else report[kv.Key] = kv.Value;
		}
		foreach(Entity backupEntity in MySettings.BackupEntities){
			Log.Do(LogLevel.Debug, "Cleaning up backup for entity: " + backupEntity.FullName);
			try {
				CleanupBackupEntity(backupEntity);
			} catch(BackupException e){
				string Warning;
				if(!report.TryGetValue("Warning", out Warning))
					Warning = "Error cleaning up backup entity: " + backupEntity.FullName + " (" + e.Message + ")";
				else Warning += " Error cleaning up backup entity: " + backupEntity.FullName + " (" + e.Message + ")";
				report["Warning"] = Warning;
			}
		}

		// An empty reply means the server accepted the report. SendServer also returns "" after a
		// WebException, so a network failure appears only in the log.
		string answer = SendServer("savereport", "report", JsonConvert.SerializeObject(report));
		if(answer != "")
			Log.Do(LogLevel.Warning, "Answer from server when saving backup report: " + answer);

		Log.Do(LogLevel.Info, "Backup finished");
	}

	/// <summary>
	/// folders is a flat list in which even positions are backup sources and odd positions are
	/// restore targets. For each pair, every current file under the source's FinalPath is added to
	/// Duplicati's file-to-restore filter. One Duplicati restore then writes everything under
	/// "Restore" in the working directory. Matches whose source and target share a resource go to
	/// that resource's CleanupRestoreEntity, and the restored files are then deleted.
	/// </summary>
	public static void Restore(string date, string folders){
		Log.Do(LogLevel.Info, "Starting Restore");
		Dictionary<string, string> report = new Dictionary<string, string>();

		// Deserialization errors are logged and marked handled, so the rest of the list still
		// loads.
		List<Entity> entities = JsonConvert.DeserializeObject<List<Entity>>(folders,
			new JsonSerializerSettings{
				Error = delegate(object sender, Newtonsoft.Json.Serialization.ErrorEventArgs errorArgs){
					Log.Do(LogLevel.Debug, "Could not fully deserialize objects: " + errorArgs.ErrorContext.Error.Message);
					errorArgs.ErrorContext.Handled = true;
				}
			});

		List<string> backups = new List<string>();
		// The single restore destination; backups[0] serves both as Duplicati's target and as the
		// base of each RestorePath.
		backups.Add(Path.Combine(Directory.GetCurrentDirectory(), "Restore"));
		List<Entity> cleanTasks = new List<Entity>();
		DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);
		Dictionary<string, string> options = MySettings.GetStandardOptions();
		// The epoch has Kind Unspecified, which ToLocalTime treats as UTC, so adding the seconds
		// gives local time. For example, "3600" becomes one o'clock UTC on the epoch day, shown in
		// local time. Double.Parse uses the current culture.
		options["restore-time"] = epoch.ToLocalTime().AddSeconds(Double.Parse(date)).ToString("yyyy-MM-d HH:mm:ss");
		// Starts empty so that the first match is assigned without a separator.
		options["file-to-restore"] = "";

		// Walks the list two entries at a time. With five entries, the pairs are (0,1) and (2,3),
		// and entry 4 is never read.
		for(int i = 1; i < entities.Count(); i += 2){
			Entity source = entities[i - 1];
			Log.Do(LogLevel.Debug, "Preparing restore entities: " + source.FullName);
			PrepareRestoreEntity(source);
			// A missing or nameless target means the source is restored in place.
			if(entities[i] == null || String.IsNullOrEmpty(entities[i].FullName))
				entities[i]   = source;
			Entity target = entities[i];
			bool sameBackupResource = SameBackupResource(source.FullName, target.FullName);
			// Files of a pair with different resources are still restored, but they are not queued
			// for cleanup, so they stay in the Restore folder.
			if(!sameBackupResource){
				string warning = "Backup entity (" + source.FullName + ") and target (" + target.FullName + ") have different resources. Backup will be left at " + backups[0];
				Log.Do(LogLevel.Warning, warning);
				if(report.ContainsKey("Warning"))
					report["Warning"] += " " + warning;
				else report["Warning"] = warning;
			}

			if(String.IsNullOrEmpty(source["FinalPath"])){
				Log.Do(LogLevel.Error, source.FullName + " was not handled properly by Backupresource. Can not restore it");
			} else {
				Log.Do(LogLevel.Debug, "Looking for file " + source["FinalPath"] + " in backup sets");
				try {
					Duplicati.Library.Main.Interface iface = new Duplicati.Library.Main.Interface(MySettings.GetBackupTarget(), options);
					// The code expects one source folder to give paths relative to it. With
					// several source folders, each path starts with an index and a separator:
					// "1/data/a.txt" maps to sourceFolders[1] + "data/a.txt".
					string[] sourceFolders = iface.ListSourceFolders();
					foreach(string file in iface.ListCurrentFiles()){
						int    sourceFolderIndex;
						string relativeFile;
						if(sourceFolders.Length == 1){
							sourceFolderIndex = 0;
							relativeFile = file;
						} else {
							int slash = file.IndexOf("/");
							int backslash = file.IndexOf("\\");
							// Whichever separator comes first ends the index prefix.
							if(slash == -1 || backslash != -1 && backslash < slash)
								slash = backslash;
							try {
								sourceFolderIndex = Convert.ToInt32(file.Substring(0, slash));
								relativeFile      = file.Substring(slash + 1);
							} catch(FormatException e){
								Log.Do(LogLevel.Error, "Can't parse file name " + file + " (" + e.Message + ")");
								continue;
							}
						}
						// The parts are joined by plain concatenation, so each sourceFolders entry
						// is expected to end with a separator.
						string fileInDatabase = sourceFolders[sourceFolderIndex] + relativeFile;
						string chosenTarget   = source["FinalPath"];
						// Trailing separators are stripped on both sides so that "/srv/db/" and
						// "/srv/db" compare as equal.
						while(fileInDatabase[fileInDatabase.Length - 1] == '/' || fileInDatabase[fileInDatabase.Length - 1] == '\\')
							fileInDatabase    = fileInDatabase.Substring(0, fileInDatabase.Length - 1);
						while(chosenTarget[chosenTarget.Length       - 1] == '/' || chosenTarget[chosenTarget.Length       - 1] == '\\')
							chosenTarget    = chosenTarget.Substring(0, chosenTarget.Length - 1);
						// A case-insensitive prefix match that also requires the end of the string
						// or a separator right after the prefix. FinalPath "/srv/db" therefore
						// matches "/srv/db" and "/srv/db/x" but not "/srv/dbold".
						if(fileInDatabase.ToLower().StartsWith(chosenTarget.ToLower()) && (fileInDatabase.Length == chosenTarget.Length || fileInDatabase[chosenTarget.Length] == '/' || fileInDatabase[chosenTarget.Length] == '\\')){
							Entity cleanEntity = new Entity(source);
							cleanEntity["SourceFolder"] = sourceFolders[sourceFolderIndex];
							cleanEntity["Directory"] = relativeFile;
							// Places each file where the code expects Duplicati to write it:
							// directly under the destination for a single source folder, otherwise
							// under a subfolder named after its source folder.
							if(sourceFolders.Length == 1)
								cleanEntity["RestorePath"] = Path.Combine(backups[0], relativeFile);
							else cleanEntity["RestorePath"] = Path.Combine(backups[0], new DirectoryInfo(sourceFolders[sourceFolderIndex]).Name, relativeFile);
							// Stored as flat source/target pairs, the same layout as the input,
							// one pair per matched file.
							if(sameBackupResource){
								cleanTasks.Add(cleanEntity);
								cleanTasks.Add(target);
							}
							// Matches are joined with ';' on Windows NT and ':' elsewhere into a
							// single filter string.
							if(String.IsNullOrEmpty(options["file-to-restore"]))
								options["file-to-restore"] = file;
							else switch(Environment.OSVersion.Platform){
								case(PlatformID.Win32NT):
									options["file-to-restore"] += ";" + file;
									break;
								default:
									options["file-to-restore"] += ":" + file;
									break;
							}
						}
					}
				} catch(Exception e){
					Log.Do(LogLevel.Error, "Unable to list backup files for entity " + source.FullName + ": " + e.Message);
					if(report.ContainsKey("Error"))
						report["Error"] += " Unable to list backup files for entity " + source.FullName + ": " + e.Message;
					else report["Error"] = "Unable to list backup files for entity " + source.FullName + ": " + e.Message;
				}
			}
		}
		Log.Do(LogLevel.Debug, "Options used to restore:");
		Log.Do(LogLevel.Debug, options);
		string backendURI      = MySettings.GetBackupTarget();
		Dictionary<string, string> backupResults = Restore(backendURI, backups, options);
		foreach(KeyValuePair<string, string> kv in backupResults){
			if(report.ContainsKey(kv.Key))
				report[kv.Key] += " " + kv.Value;
			else report[kv.Key] = kv.Value;
		}
		// Pairs are processed in the order their files were matched.
		for(int i = 1; i < cleanTasks.Count(); i += 2){
			Entity source = cleanTasks[i - 1];
			Entity target = cleanTasks[i];
			Log.Do(LogLevel.Debug, "Cleaning up restore for entity: " + source["RestorePath"]);
			try {
				string warning = CleanupRestoreEntity(source, target);
				if(!String.IsNullOrEmpty(warning)){
					Log.Do(LogLevel.Warning, "Clenaup warning for resource " + source.FullName + ": " + warning);
					if(report.ContainsKey("Warning"))
						report["Warning"] += " Clenaup warning for resource " + source.FullName + ": " + warning;
					else report["Warning"] = "Clenaup warning for resource " + source.FullName + ": " + warning;
				}
				// Climbs from the restored file up to the filesystem root, deleting the file and
				// then each directory that is empty at that moment. Non-empty directories are left
				// in place without an error.
				string cleanupPath = source["RestorePath"];
				while(!String.IsNullOrEmpty(cleanupPath)){
					if(Directory.Exists(cleanupPath)){
						if(!Directory.EnumerateFileSystemEntries(cleanupPath).Any())
							Directory.Delete(cleanupPath);
					} else if(File.Exists(cleanupPath)){
						File.Delete(cleanupPath);
					} else Log.Do(LogLevel.Warning, "Tried to delete a file which doesn't exist.");
					DirectoryInfo parentDirectory = Directory.GetParent(cleanupPath);
					if(parentDirectory == null)
						cleanupPath = null;
					else cleanupPath = parentDirectory.FullName;
				}
				
			}catch(BackupException e){
				Log.Do(LogLevel.Error, "Unable to run final restore of entity" + source.FullName + ": " + e.Message);
				if(report.ContainsKey("Error"))
					report["Error"] += " Unable to run final restore of entity" + source.FullName + ": " + e.Message;
				else report["Error"] = "Unable to run final restore of entity" + source.FullName + ": " + e.Message;
			}
		}
		string answer = SendServer("savereport", "report", JsonConvert.SerializeObject(report));
		if(answer != "")
			Log.Do(LogLevel.Warning, "Answer from Server when saving restore report: " + answer);

		Log.Do(LogLevel.Info, "Restore finished");
	}

	/// <summary>
	/// Lists the backup as of the given Unix time and posts the full paths with the date to
	/// saveloadedbackup; if listing fails, nothing is sent.
	/// </summary>
	public static void ListFiles(string date){
		Log.Do(LogLevel.Info, "Listing backup files");
		DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);
		Dictionary<string, string> options = MySettings.GetStandardOptions();
		options["restore-time"] = epoch.ToLocalTime().AddSeconds(Double.Parse(date)).ToString("yyyy-MM-d HH:mm:ss");
		Log.Do(LogLevel.Debug, "Options used to list files:");
		Log.Do(LogLevel.Debug, options);

		string backendURI          = MySettings.GetBackupTarget();
		List<string> backupEntries;
		try {
			backupEntries           = ListFiles(backendURI, options);
		} catch(Exception e){
			Log.Do(LogLevel.Error, "Can not list backup files: " + e.Message);
			return;
		}
		NameValueCollection values  = new NameValueCollection();
		values["backup"]           = JsonConvert.SerializeObject(backupEntries);
		values["date"]             = date;
		string answer              = SendServer("saveloadedbackup", values);

		Log.Do(LogLevel.Info, "Loaded backup saved");
		if(answer != "")
			Log.Do(LogLevel.Warning, "Answer from server when saving loaded backup: " + answer);
	}

	/// <summary>
	/// Runs one Duplicati backup and turns its text result into a dictionary. "Error" starts as "",
	/// so the key is always present. An exception leaves result empty, so only "Error" gets filled.
	/// Each line is split at the first colon: "Files: 3" gives key "Files" and value "3". A line
	/// without a colon throws on keyvalue[1] and is recorded under "Warning". A repeated key keeps
	/// the last value.
	/// </summary>
	public static Dictionary<string, string> Backup(
		string backend, 
		List<string> folders, 
		Dictionary<string, string> options
	){

		string result = "";
		Dictionary<string, string> report = new Dictionary<string, string>();
		report["Error"] = "";
		try {
			Duplicati.Library.Main.Interface iface = new Duplicati.Library.Main.Interface(backend, options);
			result = iface.Backup(folders.ToArray());
		} catch(Exception e){
			Log.Do(LogLevel.Error, "Backup error: " + e.Message);
			if(report.ContainsKey("Error"))
				report["Error"] += e.ToString();
			else report["Error"] = e.ToString();
		}
		foreach(string line in result.Split(new string[]{Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries)){
			try {
				string[] keyvalue = line.Split(new char[]{':'}, 2);
				report[keyvalue[0].Trim()] = keyvalue[1].Trim();
			} catch(Exception e){
				Log.Do(LogLevel.Error, "Parse error: " + e.Message + " (" + line + ")");
				if(report.ContainsKey("Warning"))
					report["Warning"] += e.ToString();
				else report["Warning"] = e.ToString();
			}
		}
		return report;
	}

	/// <summary>
	/// Mirrors the Backup overload, calling iface.Restore with the destination folders and parsing
	/// its "Key: value" lines the same way.
	/// </summary>
	public static Dictionary<string, string> Restore(
		string backend, 
		List<string> folders, 
		Dictionary<string, string> options
	){

		string result = "";
		Dictionary<string, string> report = new Dictionary<string, string>();
		report["Error"] = "";
		try {
			Duplicati.Library.Main.Interface iface = new Duplicati.Library.Main.Interface(backend, options);
			result = iface.Restore(folders.ToArray());
		} catch(Exception e){
			Log.Do(LogLevel.Error, "Restore error: " + e.Message);
			if(report.ContainsKey("Error"))
				report["Error"] += e.ToString();
			else report["Error"] = e.ToString();
		}
		foreach(string line in result.Split(new string[]{Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries)){
			try {
				string[] keyvalue = line.Split(new char[]{':'}, 2);
				report[keyvalue[0].Trim()] = keyvalue[1].Trim();
			} catch(Exception e){
				Log.Do(LogLevel.Error, "Parse error: " + e.Message + " (" + line + ")");
				if(report.ContainsKey("Warning"))
					report["Warning"] += e.ToString();
				else report["Warning"] = e.ToString();
			}
		}
		return report;
	}

	public static void PrintInterfaceFunctions(){
		foreach(MethodInfo m in typeof(Duplicati.Library.Main.Interface).GetMethods()){
			Console.WriteLine("{0}", m.ToString());
		}
	}

	/// <summary>
	/// Builds full paths using the same index-prefix scheme as Restore. A single folder is joined
	/// with Path.Combine; several folders use concatenation. Names whose prefix isn't a number are
	/// logged and skipped.
	/// </summary>
	public static List<string> ListFiles(
		string backend,
		Dictionary<string, string> options
	){
		List<string> files      = new List<string>();
		Duplicati.Library.Main.Interface iface = new Duplicati.Library.Main.Interface(backend, options);

		string[] folders = iface.ListSourceFolders();
		Log.Do(LogLevel.Error, folders.Length + " backup folders");
		foreach(string file in iface.ListCurrentFiles()){
			if(folders.Length == 1){
				string totalFile  = Path.Combine(folders[0], file);
				files.Add(totalFile);
			} else {
				int slash = file.IndexOf("/");
				int backslash = file.IndexOf("\\");
				if(slash == -1 || backslash != -1 && backslash < slash)
					slash = backslash;
				try {
					string totalFile  = folders[Convert.ToInt32(file.Substring(0, slash))] + file.Substring(slash + 1);
					files.Add(totalFile);
				} catch(FormatException e){
					Log.Do(LogLevel.Error, "Can't parse file name " + file + " (" + e.Message + ")");
				}
			}
		}
		return files;
	}

	/// <summary>
	/// Flattens the sets in the order: a full set, its incrementals, then the next full set.
	/// </summary>
	public static List<MyBackup> GetBackupSets(
		string backend,
		Dictionary<string, string> options
	){
		List<MyBackup> mybackups = new List<MyBackup>();
		Duplicati.Library.Main.Interface iface = new Duplicati.Library.Main.Interface(backend, options);

		foreach(ManifestEntry entry in iface.GetBackupSets()){
			mybackups.Add(new MyBackup(entry));
			foreach(ManifestEntry incremental in entry.Incrementals){
				mybackups.Add(new MyBackup(incremental));
			}
		}
		return mybackups;
	}
#endregion BackupMethods

#region ServerMethods
	/// <summary>
	/// The reply is a series of base64 lines, each decrypted on its own with PrivateKey using
	/// PKCS#1 v1.5 (false selects no OAEP) and concatenated. The last line of the decrypted text is
	/// a base64 SHA-1 signature over the preceding lines, checked against MySettings.ServerKey.
	/// Returns the verified text on success. Returns "" after a WebException, on an empty reply or
	/// on a bad signature, and "Not decrypted: ..." when decryption fails.
	/// </summary>
	public static string AskServer(string what){
		try {
			MyWebClient webClient = new MyWebClient();
			webClient.Timeout = 300000;
			string response = webClient.DownloadString(MySettings.MasterServer + "?action=" + what);
			try {
					RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
					rsa.FromXmlString(PrivateKey);
					string payload = "";
					// Lines are split on Environment.NewLine, so the server's line endings must
					// match this platform's.
					string[] split = response.Split(new string[]{Environment.NewLine}, StringSplitOptions.None);
					for(int i = 0; i < split.Length; i ++){
						byte[] decryptedBytes = rsa.Decrypt(Convert.FromBase64String(split[i]), false);
						payload += new ASCIIEncoding().GetString(decryptedBytes, 0, decryptedBytes.Length);
					}
					string[] splitPayload = payload.Split(new string[]{Environment.NewLine}, StringSplitOptions.None);
					rsa = new RSACryptoServiceProvider();
					rsa.FromXmlString(MySettings.ServerKey);
					string message = "";
					// Rejoins every line except the signature with newlines, giving the exact text
					// that was signed.
					for(int i = 0; i < splitPayload.Length - 1; i ++){
						if(i > 0)
							message += Environment.NewLine;
						message +=	splitPayload[i];
					}
					// Encoding.ASCII turns any non-ASCII character into '?' before hashing, on
					// both sides of the comparison made here.
					if(rsa.VerifyData(
							Encoding.ASCII.GetBytes(message), 
							new SHA1CryptoServiceProvider(), 
							Convert.FromBase64String(splitPayload[splitPayload.Length - 1])))
						return message;
					else Log.Do(LogLevel.Warning, "Error verifying signature: " + message + " (Original message: " + response + ")");
			} catch(Exception e) {
				Log.Do(LogLevel.Warning, "Error decrypting message: " + response + " (" + e.Message + ")");
				// Not decrypted means not verified: never loaded as settings, it only leads the caller to register
				return response == "" ? "" : "Not decrypted: " + response;
			}
		} catch(WebException e){
			Log.Do(LogLevel.Error, "Error asking server: " + what + " (" + e.Message + ")");
		}
		return "";
	}

	public static string SendServer(string what, string name, string jsonString){
		NameValueCollection values = new NameValueCollection();
		values[name] = jsonString;
		return SendServer(what, values);
	}

	/// <summary>
	/// The signed text is the values alone, without keys, sorted with List.Sort and concatenated
	/// without separators; values {"b","a"} sign as "ab". The caller's collection gains a
	/// "Signature" field. The reply is decoded with Encoding.Default. A WebException yields "",
	/// while other exceptions, such as a null PrivateKey in FromXmlString, propagate.
	/// </summary>
	public static string SendServer(string what, NameValueCollection values){
		try {
			string payload = "";
			List<string> orderList = new List<string>();
			for(int i = 0; i < values.Count; i ++)
				orderList.Add(values[i]);
			orderList.Sort();
			foreach(string payloadData in orderList)
				payload    += payloadData;
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			rsa.FromXmlString(PrivateKey);
			byte[] signedBytes = rsa.SignData(Encoding.ASCII.GetBytes(payload), new SHA1CryptoServiceProvider());
			values["Signature"] = Convert.ToBase64String(signedBytes);
			MyWebClient webClient = new MyWebClient();
			webClient.Timeout = 300000;
			byte[] byteArray = webClient.UploadValues(MySettings.MasterServer + "?action=" + what, values);
			return Encoding.Default.GetString(byteArray);
			
		} catch(WebException e){
			Log.Do(LogLevel.Error, "Error sending to server: " + what + " (" + e.Message + ")");
			return "";
		}
	}

#endregion ServerMethods

#region ScheduleMethods
	/// <summary>
	/// An empty BackupCron leaves no schedule running, since any earlier one has just been stopped.
	/// </summary>
	public static void StartSchedules(){
		if(MyCronObject != null){
			MyCronObject.Stop();
		}
		if(!String.IsNullOrEmpty(MySettings.BackupCron)){
			CronSchedule mySchedule           = CronSchedule.Parse(MySettings.BackupCron);
			List<CronSchedule> CronSchedules = new List<CronSchedule>{mySchedule};
			CronObjectDataContext odc        = new CronObjectDataContext{
				Object        = MySettings, 
				CronSchedules = CronSchedules, 
				LastTrigger   = DateTime.Now
			};
			MyCronObject    = new CronObject(odc);
			// Binds the Backup overload that takes a CronObject, so each trigger runs a full
			// Backup.
			MyCronObject.OnCronTrigger += Backup;
			MyCronObject.Start();
			Log.Do(LogLevel.Info, "Backup Scheduler started");
		}
	}
#endregion ScheduleMethods

#region BackupresourceMethods
	/// <summary>
	/// Searches in registration order and returns null, after logging, when no resource claims the
	/// name.
	/// </summary>
	public static Backupresource GetBackupResource(string entity){
		foreach(Backupresource backupresource in Backupresources){
			if(backupresource.BelongsTo(entity))
				return backupresource;
		}
		Log.Do(LogLevel.Error, "No Backupresource found to handle " + entity);
		return null;
	}

	/// <summary>
	/// Two names that no resource claims both give null and therefore count as the same resource.
	/// </summary>
	public static bool SameBackupResource(string entity, string target){
		return GetBackupResource(entity) == GetBackupResource(target);
	}

	/// <summary>
	/// Adds one directory-like top-level entity for each resource that reports having data; its
	/// name is the prefix GetEntity later strips.
	/// </summary>
	public static string GetBackupEntities(){
		List<Entity> entities = new List<Entity>();
		foreach(Backupresource backupresource in Backupresources){
			if(backupresource.HasResource()){
				Entity backupEntity = new Entity();
				backupEntity.Name = backupEntity.FullName = backupresource.GetName();
				backupEntity.IsDirectory = true;
				entities.Add(backupEntity);
			}
		}
		return JsonConvert.SerializeObject(entities);
	}

	/// <summary>
	/// Strips the resource's name before asking it for children, then puts the name back on each
	/// child. With name "R", entity "R/x" asks the resource for "/x", and a child "/x/y" becomes
	/// "R/x/y". Unknown names give an empty JSON list.
	/// </summary>
	public static string GetEntity(string entity){
		Backupresource backupresource = GetBackupResource(entity);
		if(backupresource != null){
			string backupresourceName = backupresource.GetName();
			List<Entity> entities = backupresource.GetEntities(entity.Substring(backupresourceName.Length));
			foreach(Entity singleEntity in entities)
				singleEntity.FullName = backupresourceName + singleEntity.FullName;
			return JsonConvert.SerializeObject(entities);
		} else return JsonConvert.SerializeObject(new List<Entity>());
	}

	public static void PrepareBackupEntity(Entity entity){
		Backupresource backupresource = GetBackupResource(entity.FullName);
		if(backupresource != null)
			backupresource.PrepareBackupEntity(backupresource.GetActualFullName(entity), entity);
	}

	public static void CleanupBackupEntity(Entity entity){
		Backupresource backupresource = GetBackupResource(entity.FullName);
		if(backupresource != null)
			backupresource.CleanupBackupEntity(backupresource.GetActualFullName(entity), entity);
	}

	public static void PrepareRestoreEntity(Entity entity){
		Backupresource backupresource = GetBackupResource(entity.FullName);
		if(backupresource != null)
			backupresource.PrepareRestoreEntity(backupresource.GetActualFullName(entity), entity);
	}

	/// <summary>
	/// The same-resource check comes first. If both names are unclaimed, it passes and the null
	/// resource then throws the "Invalid Backupresource" BackupException, which Restore adds to the
	/// report.
	/// </summary>
	public static string CleanupRestoreEntity(Entity entity, Entity target){
		Backupresource backupresource = GetBackupResource(entity.FullName);
		if(!SameBackupResource(entity.FullName, target.FullName))
			throw new BackupException("Different backup resources for Entity " + entity.FullName);
		if(backupresource != null)
			return backupresource.CleanupRestoreEntity(backupresource.GetActualFullName(entity), entity, backupresource.GetActualFullName(target), target);
		else throw new BackupException("Invalid Backupresource for entity " + entity.FullName);
	}
#endregion BackupresourceMethods


#region UtilityMethods
	/// <summary>
	/// Matches Type exactly and case-sensitively. Returns an empty list rather than null while
	/// settings or their credentials are not yet loaded.
	/// </summary>
	public static List<Credential> GetCredentials(string type){
		List<Credential> credentials = new List<Credential>();
		if(MySettings == null)
			return credentials;
		if(MySettings.Credentials == null)
			return credentials;
		for(int i = 0; i < MySettings.Credentials.Length; i ++){
			if(MySettings.Credentials[i].Type == type){
				credentials.Add(MySettings.Credentials[i]);
			}
		}
		return credentials;
	}

	/// <summary>
	/// Reads keys without echoing them and prints '*' for each stored character. Backspace drops
	/// the last character and erases one star with "\b \b". Enter ends input and is not stored.
	/// </summary>
	public static string ReadPassword(){
		string password = "";
		ConsoleKeyInfo info;
		do {
			info = Console.ReadKey(true);
			if(info.Key != ConsoleKey.Backspace && info.Key != ConsoleKey.Enter){
				password += info.KeyChar;
				Console.Write("*");
			} else {
				if(info.Key == ConsoleKey.Backspace){
					if(password.Length > 0){
						password = password.Substring(0, password.Length - 1);
						Console.Write("\b \b");
					}
				}
			}
		} while(info.Key != ConsoleKey.Enter);
		Console.WriteLine();
		return password;
	}
#endregion UtilityMethods
}
