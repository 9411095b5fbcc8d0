/*
 * Static console logging gated by one global minimum level: messages below logLevel are dropped,
 * and a dictionary prints one "key = value" line per entry.
 */
using System;
using System.Collections.Generic;

public abstract class Log
{
  public static LogLevel logLevel = LogLevel.Info;

  protected Log() { }

  public static void Do(LogLevel level, string message)
  {
    if (level < logLevel) return;
    Console.WriteLine(message);
  }

  public static void Do(LogLevel level, Dictionary<string, string> d)
  {
    if (level < logLevel) return;
    foreach (KeyValuePair<string, string> kv in d)
    {
      Do(level, kv.Key + " = " + kv.Value);
    }
  }
}
