/*
 * Describes one listed item with four fixed fields plus optional custom fields, all reachable by
 * name through a string indexer that converts values to and from text. Unknown keys go to the
 * custom dictionary, created on first write. The copy constructor gives the copy its own
 * dictionary, so later writes to one don't show in the other.
 */
using System;
using System.Collections.Generic;


public class Entity
{
  public bool IsDirectory;
  public string FullName;
  public double LastWriteTime; // In epoch is UTC
  public string Name;
  public Dictionary<string, string> CustomFields;

  public string this[string key] {
    get
    {
      switch (key)
      {
        case "IsDirectory":
          return IsDirectory.ToString();
        case "FullName":
          return FullName;
        case "LastWriteTime":
          return LastWriteTime.ToString();
        case "Name":
          return Name;
        default:
          // With no dictionary any unknown key reads as "", but once a dictionary exists a missing
          // key throws KeyNotFoundException.
          if (CustomFields == null) return "";
          return CustomFields[key];
      }
    }

    set
    {
      switch (key)
      {
        case "IsDirectory":
          // "True" in any case or "1" gives true; any other text, e.g. "yes", gives false.
          IsDirectory = (value.ToLower() == "true" || value == "1");
          break;
        case "FullName":
          FullName = value;
          break;
        case "LastWriteTime":
          // Parsed with the current culture, the same culture the getter's ToString uses, so a
          // value read and written back round-trips.
          LastWriteTime = System.Convert.ToDouble(value);
          break;
        case "Name":
          Name = value;
          break;
        default:
          if (CustomFields == null) CustomFields = new Dictionary<string, string>();
          CustomFields[key] = value;
          break;
      }

    }
  }

  public Entity()
  {
  }

  public Entity(Entity e)
  {
    IsDirectory = e.IsDirectory;
    FullName = e.FullName;
    LastWriteTime = e.LastWriteTime;
    Name = e.Name;
    // The copy always gets a non-null dictionary, even when the source had none.
    CustomFields = new Dictionary<string, string>();

    if (e.CustomFields == null) return;
    foreach (KeyValuePair<string, string> kv in e.CustomFields)
    {
      CustomFields[kv.Key] = kv.Value;
    }
  }

}
