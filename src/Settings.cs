using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using Duplicati.Library.Interface;
using Newtonsoft.Json.Converters;

/// <summary>
/// Persisted as JSON in Settings.json, relative to the current working directory.
/// </summary>
public class Settings
{
    public string ServerName;
    public string MasterServer;
    public string ServerKey;
    public int LocalPort;

    /// <summary>
    /// The password used for encryption and signing of backups
    /// </summary>
    public string Password;

    /// <summary>
    /// The server's scheduled backup times
    /// </summary>
    public string BackupCron;

    /// <summary>
    /// The type of the backend
    /// </summary>
    public string BackupTargetType;

    /// <summary>
    /// The backup's target path
    /// </summary>
    public string BackupTarget;

    /// <summary>
    /// Backend specific options, such as username for FTP access
    /// </summary>
    public Dictionary<string, string> TargetOptions;

    /// <summary>
    /// The files and folders that are backed up by this server
    /// </summary>
    public Entity[] BackupEntities;
    public Credential[] Credentials;

    public Settings()
    {

    }

    /// <summary>
    /// TargetOptions must be set. passphrase always comes from Password, overriding the same key in
    /// TargetOptions.
    /// </summary>
    public Dictionary<string, string> GetStandardOptions()
    {
        Dictionary<string, string> options = new Dictionary<string, string>();
        foreach (KeyValuePair<string, string> pair in TargetOptions)
            options[pair.Key] = pair.Value;

        // The key's presence alone enables this, whatever its value.
        if (options.ContainsKey("use-sftp-application"))
        {
            options["disable-streaming-transfers"] = "true";
        }

        options["passphrase"] = Password;
        return options;
    }


    /// <summary>
    /// Returns this server's default backup path, which is a folder for each server and subfolders for each entity
    /// </summary>
    public string GetBackupTarget()
    {
        string result = BackupTarget;
        if (!result.ToLower().StartsWith("file://"))
        {
            if (!result.EndsWith("/") && !result.EndsWith("\\"))
                result += "/";
            result += ServerName;
        }
            
        return result;
    }

    private static string SettingsFile = "Settings.json";

    public static void SaveDefaultSettings()
    {
        Settings s = new Settings();

        s.MasterServer = "http://backup.example/backupservice/backend.php";
        s.LocalPort = 4000;
        s.BackupCron = "0 20 * * *";
        Save(s);
    }

    public static void Save(Settings MySettings)
    {
        //Hide sensible data
        string pw = MySettings.Password;
        // Passwords are replaced only for the write and put back afterwards, so the object keeps
        // them while the file holds "xxx".
        int count = MySettings.Credentials == null ? 0 : MySettings.Credentials.Length;
        string[] credentialPasswords = new string[count];
        // Settings read back from the file therefore carry "xxx" as every password.
        MySettings.Password = "xxx";
        for (int i = 0; i < count; i++)
        {
            credentialPasswords[i] = MySettings.Credentials[i].Password;
            MySettings.Credentials[i].Password = "xxx";
        }

        File.WriteAllText(SettingsFile, Newtonsoft.Json.JsonConvert.SerializeObject(MySettings));

        //Unhide sensible data - just so they can be used in case save is called again
        MySettings.Password = pw;
        for (int i = 0; i < count; i++)
        {
            MySettings.Credentials[i].Password = credentialPasswords[i];
        }
    }

    /// <summary>
    /// Reads the settings from a json file
    /// </summary>
    public static Settings Load()
    {
        // Only a missing file leads to the prompts; invalid JSON throws. Prompted settings are
        // returned but not saved here.
        try
        {
            return Load(File.ReadAllText(SettingsFile));
        }
        catch (FileNotFoundException)
        {

            Console.WriteLine("No configuration found.");
            Console.WriteLine("Please enter the SPackup server:");
            Console.Write("> ");

            Settings MySettings = new Settings();
            MySettings.MasterServer = Console.ReadLine();

            Console.WriteLine("Please enter the local communication port:");
            Console.Write("> [4000] ");
            
            string port = Console.ReadLine();
            MySettings.LocalPort = 4000;
            // Empty input keeps 4000, and a non-number is also replaced by 4000.
            if (!String.IsNullOrEmpty(port))
            {
                if (!Int32.TryParse(port, out MySettings.LocalPort))
                {
                    MySettings.LocalPort = 4000;
                    Console.WriteLine("Invalid port number. Using default 4000");
                }
            }

            return MySettings;
        }
    }


    public static Settings Load(string settings)
    {
        Settings s = JsonConvert.DeserializeObject<Settings>(settings);
        return s;
    }
}
