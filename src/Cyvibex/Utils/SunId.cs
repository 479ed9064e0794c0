using System.Linq;
using System.Text;
using System;

namespace Cyvibex.Utils{
  /// <summary>
  /// Builds short random IDs from A–Z, a–z and 0–9.
  /// </summary>
  public class SunId{
    static readonly int defLen = 11;
    /// <summary>
    /// Each of the 62 symbols is used at most once, so an ID never repeats a character and len
    /// above 62 still yields 62 characters; len of zero or less gives 11.
    /// </summary>
    public static string GetUUID(int len = 0)
    {
      StringBuilder builder = new StringBuilder();
      Enumerable
        .Range(65, 26)
          .Select(e => ((char)e).ToString())
          .Concat(Enumerable.Range(97, 26).Select(e => ((char)e).ToString()))
          .Concat(Enumerable.Range(0, 10).Select(e => e.ToString()))
        .OrderBy(e => Guid.NewGuid())
        .Take(len > 0 ? len : defLen)
        .ToList().ForEach(e => builder.Append(e));
        return builder.ToString();                                  
    }

    public enum UUIDVersion { Sequential }

    /// <summary>
    /// A Sequential ID starts with the creation time (UTC ticks as 11 base-62 digits, in ASCII order)
    /// followed by a random GetUUID(), so IDs sort by creation time under ordinal comparison.
    /// </summary>
    public static string GetUUID(UUIDVersion version)
    {
      const string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
      char[] time = new char[defLen];
      long ticks = DateTime.UtcNow.Ticks;
      for (int i = defLen - 1; i >= 0; i--, ticks /= digits.Length)
        time[i] = digits[(int)(ticks % digits.Length)];
      return new string(time) + GetUUID();
    }
  }
}
