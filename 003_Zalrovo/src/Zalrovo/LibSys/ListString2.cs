/*
 * Keeps an ordered list of name/data string pairs capped at MaxCount entries, rejecting null or
 * empty data and storing null names as "". Appending when full evicts the oldest entry at index 0,
 * while Insert, InsertRange and SetMaxCount drop entries from the tail instead. Every successful
 * mutation sets isChanged. currID is a cursor that Up and Down move along with the item they swap,
 * and RemoveRange resets it to -1. Name lookups fall back to text derived from the data, which the
 * TextData and TextNameFile views rely on.
 */
using Zalrovo.LibZalrovo;
using Zalrovo.Workdata;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zalrovo.LibSys
{
    public class ListString2 : IEnumerable<(string name, string data)>
    {
        /// <summary>
        /// Backing store; each entry's data is kept non-empty by every method that adds or replaces
        /// it.
        /// </summary>
        private readonly List<(string name, string data)> _data = new List<(string name, string data)>();
        /// <summary>
        /// -1 means no current item; Up and Down reject any value outside the list.
        /// </summary>
        public int currID = -1;
        public int MaxCount { get; set; } = 50;
        /// <summary>
        /// Set by each successful change and cleared only by the sized constructor.
        /// </summary>
        public bool isChanged;
        public ListString2() { }
        public ListString2(int maxCount) { MaxCount = maxCount; isChanged = false; }
        // ---- Indexers & basic access ----
        public int Count => _data.Count;
        /// <summary>
        /// Out-of-range reads return null, and invalid writes (bad index, null value or empty data)
        /// are silently ignored.
        /// </summary>
        public (string name, string data)? this[int index]
        {
            get
            {
                if (index < 0 || index >= _data.Count) return null;
                return _data[index];
            }
            set
            {
                if (index < 0 || index >= _data.Count || !value.HasValue) return;
                if (string.IsNullOrEmpty(value.Value.data)) return; // don't allow empty data
                _data[index] = (value.Value.name ?? "", value.Value.data);
                isChanged = true;
            }
        }
        // ---- Queries ----
        public bool ContainsName(string Name) => _data.Any(x => x.name == Name);
        public bool ContainsData(string Data) => _data.Any(x => x.data == Data);
        public int IndexOfName(string Name) => _data.FindIndex(x => x.name == Name);
        public int IndexOfData(string Data) => _data.FindIndex(x => x.data == Data);
        // ---- Enumeration ----
        public IEnumerator<(string name, string data)> GetEnumerator() => _data.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _data.GetEnumerator();
        // ---- Max count management ----
        public void SetMaxCount(int count)
        {
            MaxCount = count;
            while (_data.Count > MaxCount) _data.RemoveAt(_data.Count - 1);
        }
        // ---- Add/remove/set ----
        public int Add(string Name, string Data)
        {
            // Returns -1 for empty data; on success returns Count - 1, the index of the appended
            // item.
            if (string.IsNullOrEmpty(Data)) return -1;
            if (_data.Count >= MaxCount)
                RemoveAt(0); // remove the bottom
            _data.Add((Name ?? "", Data));
            isChanged = true;
            return Count - 1;
        }

        public bool Add((string name, string data) item)
        {
            if (string.IsNullOrEmpty(item.data)) return false;
            if (_data.Count >= MaxCount)
                RemoveAt(0); // remove the bottom
            _data.Add((item.name ?? "", item.data));
            isChanged = true;
            return true;
        }

        /// <summary>
        /// The list is trimmed so the result never exceeds MaxCount. For example, with MaxCount 50,
        /// 45 stored and 10 valid incoming, overflow is 5, so the five oldest are removed and the
        /// count ends at 50.
        /// </summary>
        public bool Add(List<(string name, string data)> items)
        {
            if (items == null || items.Count == 0) return false;

            // Filter out empty data items
            var valid = items.Where(x => !string.IsNullOrEmpty(x.data)).ToList();
            if (valid.Count == 0) return false;

            // If the incoming items alone exceed MaxCount, keep only the last MaxCount
            if (valid.Count > MaxCount)
                valid = valid.Skip(valid.Count - MaxCount).ToList(); // keep the last MaxCount

            // Calculate how many items need to be removed from the beginning
            int overflow = (_data.Count + valid.Count) - MaxCount;
            if (overflow > 0)
                _data.RemoveRange(0, Math.Min(overflow, _data.Count));

            // Add all (safe against nulls)
            foreach (var it in valid)
            {
                var name = it.name;
                var data = it.data;
                _data.Add((name ?? "", data));
            }

            isChanged = true;
            return true;
        }

        /// <summary>
        /// Unlike the other Add overloads this skips data already present, returning -1, so it can
        /// also act as a de-duplicating history.
        /// </summary>
        public int Add(string data)
        {
            if (data == null || data.Equals("") || ContainsData(data)) return -1;
            return Add("", data);
        }
        public bool SetName(int index, string Name)
        {
            if (index < 0 || index >= _data.Count || Name == null) return false;
            _data[index] = (Name, _data[index].data);
            isChanged = true;
            return true;
        }
        public bool SetData(int index, string Data)
        {
            if (index < 0 || index >= _data.Count || string.IsNullOrEmpty(Data)) return false;
            _data[index] = (_data[index].name, Data);
            isChanged = true;
            return true;
        }
        public bool RemoveAt(int index)
        {
            if (index < 0 || index >= _data.Count) return false;
            _data.RemoveAt(index);
            isChanged = true;
            return true;
        }
        public bool Clear()
        {
            if (_data.Count <= 0) return false;
            _data.Clear();
            isChanged = true;
            return true;
        }
        public bool Insert(int index, string Name, string Data)
        {
            // The index is checked before eviction. With MaxCount 50, Count 50 and index 50,
            // removing the last item leaves Count 49, so the index is clamped to 49 and the new
            // item goes at the end.
            if (index < 0 || index > _data.Count || string.IsNullOrEmpty(Data)) return false;
            // respect max count by evicting the last if necessary
            if (_data.Count >= MaxCount) _data.RemoveAt(_data.Count - 1);
            if (index > _data.Count) index = _data.Count;
            _data.Insert(index, (Name ?? "", Data));
            isChanged = true;
            return true;
        }
        public bool Up()
        {
            // The item at currID swaps with the one above it, and currID follows it so the same
            // item stays current.
            if (currID <= 0 || currID >= _data.Count) return false; // already the first item or invalid currID
            isChanged = true;
            (_data[currID - 1], _data[currID]) = (_data[currID], _data[currID - 1]);
            currID--;
            return true;
        }
        public bool Down()
        {
            // Mirror of Up: the current item swaps with the next one and currID moves down with
            // it.
            if (currID < 0 || currID >= _data.Count - 1) return false; // already the last item or invalid currID
            isChanged = true;
            (_data[currID + 1], _data[currID]) = (_data[currID], _data[currID + 1]);
            currID++;
            return true;
        }
        // ---- Getters ----
        public (string name, string data) Get(int index)
        {
            // Out of range returns an empty pair rather than null, because the return type is a
            // non-nullable tuple.
            if (index < 0 || index >= _data.Count) return ("", "");
            return _data[index];
        }
        /// <summary>
        /// Without a name, falls back to the first non-blank line of the data with leading
        /// whitespace trimmed. If every line is blank, it returns what ML.GetText gives for
        /// "Ls2_Null".
        /// </summary>
        public string GetName(int index)
        {
            if (index < 0 || index >= _data.Count) return null;
            var name = _data[index].name;
            if (!string.IsNullOrEmpty(name)) return name;
            var data = _data[index].data;
            if (data == null) return null;
            foreach (var line in data.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
            {
                var trimmed = line.TrimStart();
                if (!string.IsNullOrEmpty(trimmed)) { return trimmed; }
            }
            return ML.GetText("Ls2_Null", "--null--");
        }
        /// <summary>
        /// Without a name, treats the data as a path and returns its file-name part.
        /// </summary>
        public string GetNameFile(int index)
        {
            if (index < 0 || index >= _data.Count) return null;
            var name = _data[index].name;
            if (!string.IsNullOrEmpty(name)) return name;
            return System.IO.Path.GetFileName(_data[index].data) ?? ML.GetText("Ls2_Null", "--null--");
        }
        public string GetData(int index)
        {
            if (index < 0 || index >= _data.Count) return null;
            return _data[index].data;
        }
        /// <summary>
        /// Ends each entry with exactly one trailing newline if it lacks one: ["a", "b\n"] gives
        /// "a\nb\n". An empty list gives null.
        /// </summary>
        public string TextData =>
            _data.Count == 0
                ? null
                : string.Join("", _data.Select((_, i) =>
                {
                    var d = GetData(i);               // d maybe null
                    if (d == null) return null;       // null is joined as empty
                    return d.EndsWith("\n") ? d : d + "\n";
                }));
        /// <summary>
        /// One line per entry with a two-digit 1-based number, such as "01 -&gt; report.txt".
        /// </summary>
        public string TextNameFile =>
            _data.Count == 0 ? null : string.Join("\n", _data.Select((_, i) => string.Format("{0:D2} -> {1}", i + 1, GetNameFile(i))));
        public List<(string name, string data)> GetRange(IntSelect sel)
        {
            // Stop is treated as an inclusive index, so a selection reaching Count is rejected
            // with an empty list.
            if (sel.Start < 0 || sel.Stop >= _data.Count || sel.Start > sel.Stop) return new List<(string name, string data)>();
            return _data.GetRange(sel.Start, sel.Count);
        }
        public bool RemoveRange(IntSelect sel)
        {
            if (sel.Start < 0 || sel.Stop >= _data.Count || sel.Start > sel.Stop) return false;
            _data.RemoveRange(sel.Start, sel.Count);
            currID = -1; // reset current ID after removing range
            isChanged = true;
            return true;
        }
        public List<(string name, string data)> CutRange(IntSelect sel)
        {
            // Same bounds rule as GetRange, but an invalid selection returns null instead of an
            // empty list.
            if (sel.Start < 0 || sel.Stop >= _data.Count || sel.Start > sel.Stop) return null;
            var sub = _data.GetRange(sel.Start, sel.Count);
            _data.RemoveRange(sel.Start, sel.Count);
            isChanged = true;
            return sub;
        }
        public bool InsertRange(int index, List<(string name, string data)> items)
        {
            if (items == null || items.Count == 0) return false;
            // A negative or too-large index means append.
            if (index < 0 || index > _data.Count) index = _data.Count;

            // Filter: remove empty data
            var valid = items.Where(x => !string.IsNullOrEmpty(x.data)).ToList();
            if (valid.Count == 0) return false;
            // If the incoming items alone exceed MaxCount, keep only the last MaxCount
            if (valid.Count > MaxCount)
                valid = valid.Skip(valid.Count - MaxCount).ToList();

            // Truncate if necessary (remove any insertion that causes overflow)
            int overflow = (_data.Count + valid.Count) - MaxCount;
            // Room is made by dropping existing tail items before inserting. With MaxCount 50,
            // Count 48 and 5 valid items, overflow is 3, so items 45 to 47 go and Count becomes
            // 45.
            if (overflow > 0)
            {
                // Remove the last 'overflow' items (the tail end)
                int removeStart = Math.Max(0, _data.Count - overflow);
                _data.RemoveRange(removeStart, _data.Count - removeStart);
            }

            // The truncation may leave index beyond the new Count, so such inserts become appends.
            if (index >= Count)
                _data.AddRange(valid.Select(x => (name: x.name ?? "", data: x.data)));
            else
                _data.InsertRange(index, valid.Select(x => (name: x.name ?? "", data: x.data)));

            isChanged = true;
            return true;
        }
    }
}
