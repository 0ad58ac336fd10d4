using System.Collections.Generic;

namespace SolraZo.Core
{
  public static class ResilientJoin
  {
    // Union `item` with every item in `groups` it overlaps, iterating to a
    // fixpoint: each successful union grows `item`, so it is rescanned against
    // the full list. Operations that throw InvalidOperationException are skipped
    // via `failed` when `keepFailed` (best-effort), or propagated when not. `canJoin`
    // lets callers skip operations known to be impossible without invoking the callback.
    public static void Add<T>(List<T> groups, T item,
      Func<T, T, T> union, bool keepFailed, Action<Exception> failed,
      Func<T, T, bool> canJoin = null) where T : class
    {
      // Works on a copy so that groups is left untouched when a propagated exception escapes.
      var merged = new List<T>(groups);
      var skip = new HashSet<T>();
      var i = 0;
      while (i < merged.Count)
      {
        var existing = merged[i];
        // Skipped items stay in the list unmerged and are never retried for this item.
        if (skip.Contains(existing) || (canJoin != null && !canJoin(existing, item)))
          i++;
        else
        {
          try
          {
            item = union(existing, item);
            merged.RemoveAt(i);
            // Restart from the start because the grown item may now overlap items already passed.
            i = 0;
          }
          catch (InvalidOperationException ex) when (keepFailed)
          {
            skip.Add(existing);
            failed(ex);
            i++;
          }
        }
      }
      // Merged inputs are gone and item goes last, so the list has no duplicate of it.
      merged.Add(item);
      groups.Clear();
      groups.AddRange(merged);
    }
  }
}
