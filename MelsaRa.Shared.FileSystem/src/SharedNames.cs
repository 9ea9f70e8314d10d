using System;

namespace MelsaRa.Shared.FileSystem;

//
// A small lossy cache of names, so that a repeated name is handed out as one shared string.
// Each slot keeps only the last name that hashed to it; names longer than MaxCachedLength
// are never kept.
// 
public static class SharedNames
{
  private const int SlotCount = 1 << 18;
  private const int MaxCachedLength = 128;

  private static readonly string[] Slots = new string[SlotCount];

  //
  // The shared copy of a name, or the same name back if it is not cached yet or too long
  // to keep.
  // 
  public static string Share(string name)
  {
    if (string.IsNullOrEmpty(name))
    {
      return string.Empty;
    }

    if (name.Length > MaxCachedLength)
    {
      return name;
    }

    // The mask clears the sign bit and keeps the low 18 bits, which selects one of 262144 slots.
    int slot = name.GetHashCode(StringComparison.Ordinal) & int.MaxValue & (SlotCount - 1);

    string current = Slots[slot];
    // A match returns the cached instance, so equal names share one string.
    if (string.Equals(current, name, StringComparison.Ordinal))
    {
      return current;
    }

    // A miss overwrites the slot; writes are not synchronised, which the lossy cache tolerates
    // because a lost entry only costs sharing.
    Slots[slot] = name;
    return name;
  }
}
