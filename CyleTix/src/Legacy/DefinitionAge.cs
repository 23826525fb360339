using System;
namespace CyleTix.Legacy {
 /// <summary>Definition age bands</summary>
 public static class DefinitionAge {
  /// <summary>days after which definitions count as old (amber)</summary>
  public const int AmberAfterDays=3;
  /// <summary>days after which definitions show red</summary>
  public const int RedAfterDays=14;

  /// <summary>days between built time and now, clamped to zero</summary>
  public static int Days(DateTimeOffset built,DateTimeOffset now)=>Math.Max(0,(int)(now-built).TotalDays);
  /// <summary>amber band</summary>
  public static bool IsAmber(int days)=>days>AmberAfterDays&&days<=RedAfterDays;
  /// <summary>red band</summary>
  public static bool IsRed(int days)=>days>RedAfterDays;
  /// <summary>human warning line; empty string when definitions are fresh,
  /// otherwise Definitions X days old, connect to internet to update.</summary>
  public static string Warning(int days)=>days<=AmberAfterDays?"":"Definitions "+days+" days old, connect to internet to update.";
 }
}
